using Galsaria.Core;

namespace Galsaria.Shell;

/// <summary>
/// Everything the update window can show, with the payload each page needs as part of its type.
/// Version numbers reach the heading as required constructor arguments for their pages, not as
/// optional strongly typed fields.
/// </summary>
internal abstract record UpdateDialogState
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so this set of states is
    /// closed.
    /// </summary>
    private UpdateDialogState()
    {
    }

    public sealed record Checking : UpdateDialogState;

    public sealed record UpToDate(string Current) : UpdateDialogState;

    public sealed record Downloading(string Version) : UpdateDialogState;

    public sealed record Ready(string Version, string Notes) : UpdateDialogState;

    public sealed record Failed : UpdateDialogState;
}
