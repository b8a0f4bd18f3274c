namespace Galsaria.Core;

/// <summary>One rewrite operation the client can run. The family is closed: these are all its kinds.</summary>
public abstract record Rewrite
{
    /// <summary>
    /// Only the nested records can derive, so a switch over these four kinds covers every Rewrite.
    /// </summary>
    private Rewrite() { } // closed family

    public sealed record Correct : Rewrite;

    public sealed record Translate(Language Primary, Language Secondary) : Rewrite;

    public sealed record TranslateInto(Language Target) : Rewrite;

    public sealed record Restyle(RewriteStyle Style) : Rewrite;
}
