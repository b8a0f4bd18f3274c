namespace Galsaria.Core;

/// <summary>
/// One answer from the rewrite model, with its token counts and timings where they arrived.
///
/// Token counts are nullable rather than defaulted to zero, so a missing count is never read as
/// no tokens spent.
/// </summary>
public sealed record ModelReply(
    string Text,
    int? InputTokens,
    int? OutputTokens,
    int? ModelFirstByteMs,
    int? ModelMs)
{
    /// <summary>
    /// Replaces the generated record ToString, which would print Text and every count.
    /// </summary>
    public override string ToString() => "ModelReply";
}
