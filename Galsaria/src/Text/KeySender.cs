using System.Runtime.InteropServices;
using Galsaria.Input;

namespace Galsaria.Text;

/// <summary>
/// Sends the copy and paste chords. Every key carries the listener's own tag, so the gesture
/// hook lets it pass without counting it.
/// </summary>
internal static class KeySender
{
    private const ushort Control = 0x11;

    /// <summary>Shift, Ctrl, Alt and both Windows keys.</summary>
    private static readonly int[] Modifiers = [0x10, 0x11, 0x12, 0x5B, 0x5C];

    /// <summary>Checked every 20 ms, 25 times: about half a second in all.</summary>
    private static readonly TimeSpan Step = TimeSpan.FromMilliseconds(20);
    private const int Steps = 25;

    /// <summary>Waits until no modifier is held; false when one is still held at the end.</summary>
    public static async Task<bool> ModifiersUp()
    {
        for (var step = 0; ; step++)
        {
            if (!Modifiers.Any(key => NativeMethods.GetAsyncKeyState(key) < 0))
            {
                return true;
            }

            if (step == Steps)
            {
                return false;
            }

            await Task.Delay(Step).ConfigureAwait(false);
        }
    }

    /// <summary>Ctrl+key, pressed and released; true when every input was sent.</summary>
    public static bool Chord(int virtualKey)
    {
        NativeMethods.Input[] inputs =
        [
            Key(Control, false), Key((ushort)virtualKey, false), Key((ushort)virtualKey, true), Key(Control, true),
        ];
        return NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeMethods.Input>()) == inputs.Length;
    }

    private static NativeMethods.Input Key(ushort virtualKey, bool up) => new()
    {
        Type = NativeMethods.InputKeyboard,
        Data = new()
        {
            Keyboard = new()
            {
                VirtualKey = virtualKey,
                Flags = up ? NativeMethods.KeyEventKeyUp : 0,
                ExtraInfo = GestureListener.OwnTag,
            },
        },
    };
}
