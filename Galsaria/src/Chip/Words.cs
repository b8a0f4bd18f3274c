// The chip's and the menus' words, from their own resource table, with the key
// as the fallback when the text has not arrived.
namespace Galsaria.Chip;

using System.Resources;
using Galsaria.Core;

/// <summary>The chip's and the choice menu's words.</summary>
internal static class Words
{
    private static readonly ResourceManager Resources =
        new ResourceManager("Galsaria.Strings.Chip", typeof(Words).Assembly);

    /// <summary>The word under a key, the key itself when the word is missing.</summary>
    public static string Get(string key) => Resources.GetString(key) ?? key;

    /// <summary>The hold menu's title: languages on the left, styles on the right.</summary>
    public static string MenuTitle(TriggerSide side) => Get(side == TriggerSide.Left ? "MenuLeft" : "MenuRight");

    /// <summary>The label of a labelled face; null for the faces that show only a signal.</summary>
    public static string? Label(ChipState state) => state switch
    {
        ChipState.Failed failed => Get(failed.WordsKey),
        ChipState.Copied or ChipState.NothingSelected => Get(state.GetType().Name),
        _ => null,
    };

    /// <summary>What a screen reader says for a face: its label, or the name of its state.</summary>
    public static string Spoken(ChipState state) => Label(state) ?? Get(state.GetType().Name);
}
