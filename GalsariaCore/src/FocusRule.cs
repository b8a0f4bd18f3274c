namespace Galsaria.Core;

/// <summary>What UI Automation says of the element that has keyboard focus.</summary>
/// <param name="ControlType">The UI Automation control type id; 0 when it has none.</param>
/// <param name="IsReadOnly">The value pattern's read-only flag; null when it has no value pattern.</param>
public sealed record FocusFacts(int ControlType, bool HasTextPattern, bool? IsReadOnly);

/// <summary>
/// Judges whether the focused element takes typed or pasted text.
/// </summary>
public static class FocusRule
{
    /// <summary>UIA_EditControlTypeId.</summary>
    public const int Edit = 50004;

    /// <summary>UIA_DocumentControlTypeId.</summary>
    public const int Document = 50030;

    /// <summary>
    /// A window that needs a text focus (<see cref="ForegroundGate.NeedsTextFocus"/>) is admitted
    /// only when the focus takes typed text; no answer counts as no. Any other window is admitted.
    /// </summary>
    public static bool Admits(FocusFacts? focus, WindowFacts window) =>
        !ForegroundGate.NeedsTextFocus(window) || TakesText(focus);

    /// <summary>Whether a paste can land in the focus; <paramref name="whenUnknown"/> without an answer.</summary>
    public static bool TakesPaste(FocusFacts? focus, bool whenUnknown) =>
        focus is null ? whenUnknown : TakesText(focus);

    /// <summary>A field or a document, or anything offering text, that is not read-only.</summary>
    private static bool TakesText(FocusFacts? focus) =>
        focus is { IsReadOnly: not true } &&
        (focus.ControlType is Edit or Document || focus.HasTextPattern);
}
