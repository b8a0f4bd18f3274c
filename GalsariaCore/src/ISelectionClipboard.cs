/*
 * Copies the selection, pastes a result over it, or writes text, reporting paste outcomes.
 */
using System.Threading.Tasks;

namespace Galsaria.Core;
public interface ISelectionClipboard
{
    Task<string?> CopySelection();

    Task<PasteOutcome> PasteOverSelection(string result, string? selection);

    Task Write(string text);
}

public enum PasteOutcome { Pasted, NotPasted, NewerCopy, Mismatched, Unread }
