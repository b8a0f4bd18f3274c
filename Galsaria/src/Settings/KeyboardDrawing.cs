namespace Galsaria.Settings;

using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using Galsaria.Core;
using Rect = System.Windows.Rect;

/// <summary>
/// A plain keyboard: five rows of keys, fifteen key widths across, with its two Shift keys and one
/// side marked. A key pressed is filled until it comes up.
/// </summary>
internal sealed class KeyboardDrawing : FrameworkElement
{
    /// <summary>The Shift keys' scan codes.</summary>
    private const uint LeftShift = 0x2A, RightShift = 0x36;

    /// <summary>Extended scan codes (right Alt, right Ctrl) are kept with this bit.</summary>
    private const uint Extended = 0xE000;

    /// <summary>Each row's keys as (width in key widths, scan code), left to right.</summary>
    private static readonly (double Width, uint Code)[][] Rows =
    [
        [(1, 0x29), .. Run(0x02, 12), (2, 0x0E)],
        [(1.5, 0x0F), .. Run(0x10, 12), (1.5, 0x2B)],
        [(1.75, 0x3A), .. Run(0x1E, 11), (2.25, 0x1C)],
        [(2.25, LeftShift), .. Run(0x2C, 10), (2.75, RightShift)],
        [(1.5, 0x1D), (1.5, 0x38), (9, 0x39), (1.5, Extended | 0x38), (1.5, Extended | 0x1D)],
    ];

    private readonly KeyboardLook _look;
    private readonly KeyboardWords _words;
    private readonly HashSet<uint> _pressed = [];
    private TriggerSide? _marked;

    public KeyboardDrawing(KeyboardLook look, KeyboardWords words, TriggerSide? marked, double width)
    {
        _look = look;
        _words = words;
        _marked = marked;
        Width = width;
        Height = width / 15 * Rows.Length;
        Named();
    }

    /// <summary>Fills the key while it is down, clears it when it comes up.</summary>
    public void Press(uint scanCode, bool extended, bool down)
    {
        var code = extended ? Extended | scanCode : scanCode;
        if (down ? _pressed.Add(code) : _pressed.Remove(code)) InvalidateVisual();
    }

    /// <summary>Lets go of every key drawn as pressed.</summary>
    public void Release()
    {
        _pressed.Clear();
        InvalidateVisual();
    }

    /// <summary>Drops the side's mark.</summary>
    public void Unmark()
    {
        _marked = null;
        Named();
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawing)
    {
        double unit = Width / 15;
        uint? marked = _marked switch { TriggerSide.Left => LeftShift, TriggerSide.Right => RightShift, _ => null };
        var edge = new Pen(new SolidColorBrush(_look.Edge), 1);
        for (int row = 0; row < Rows.Length; row++)
        {
            double x = 0;
            foreach (var (width, code) in Rows[row])
            {
                var face = _pressed.Contains(code) ? _look.Pressed : code == marked ? _look.Mark : _look.Key;
                drawing.DrawRoundedRectangle(new SolidColorBrush(face), edge,
                    new Rect(x * unit + 1.5, row * unit + 1.5, width * unit - 3, unit - 3), 3, 3);
                x += width;
            }
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    /// <summary>Keys of width 1 with consecutive scan codes.</summary>
    private static IEnumerable<(double, uint)> Run(uint first, int count) =>
        Enumerable.Range(0, count).Select(i => (1.0, first + (uint)i));

    /// <summary>The picture's spoken name, with the marked side.</summary>
    private void Named() => AutomationProperties.SetName(this, _marked switch
    {
        TriggerSide.Left => $"{_words.Name}, {_words.MarkedLeft}",
        TriggerSide.Right => $"{_words.Name}, {_words.MarkedRight}",
        _ => _words.Name,
    });

    /// <summary>The picture as the system reads it: an image with a name.</summary>
    private sealed class Peer(KeyboardDrawing owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Image;
        protected override string GetClassNameCore() => "KeyboardDrawing";
    }
}
