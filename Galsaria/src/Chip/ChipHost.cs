namespace Galsaria.Chip;

using System;
using System.Windows.Threading;
using Galsaria.Core;
using Rect = Galsaria.Core.Rect;

/// <summary>Puts the rewrite's chip up for the job queue. Calls come from pool threads; the chip lives on the UI thread.</summary>
internal sealed class ChipHost : IChipHost
{
    /// <summary>
    /// How long a final face stays before the chip lets go.
    /// </summary>
    private static readonly TimeSpan Hold = TimeSpan.FromSeconds(1.5);

    private readonly Dispatcher _ui;
    private readonly Func<Lining> _lining;

    public ChipHost(Dispatcher ui, Func<Lining> lining)
    {
        _ui = ui;
        _lining = lining;
    }

    public IChip Show(ChipState state, Rect? anchor)
    {
        // The place is read now, while the window the job came from is still in front.
        var chip = new Chip(this, anchor ?? Anchor.Selection());
        chip.Post(() => chip.Open(state));
        return chip;
    }

    /// <summary>One chip. Its calls reach the UI thread in the order they were made, so the window is there before any later call.</summary>
    private sealed class Chip(ChipHost host, Rect at) : IChip
    {
        private ChipWindow _window = null!;

        public void Open(ChipState state)
        {
            _window = new ChipWindow();
            _window.Show(state, at, host._lining());
        }

        /// <summary>The final face stays a moment, then the chip lets go.</summary>
        public void Finish(ChipState state) => Post(() =>
        {
            _window.Show(state, at, host._lining());
            var timer = new DispatcherTimer(DispatcherPriority.Normal, host._ui) { Interval = Hold };
            timer.Tick += (_, _) => { timer.Stop(); _window.Retire(); };
            timer.Start();
        });

        /// <summary>The stop is announced and the chip eases out where it is.</summary>
        public void Dismiss() => Post(() =>
        {
            _window.Announce(Words.Get("Stopped"));
            _window.Retire();
        });

        public void OfferStop(Action onStop) => Post(() => _window.OfferStop(onStop));

        public void WithdrawStop() => Post(() => _window.WithdrawStop());

        public void Post(Action act) => host._ui.BeginInvoke(act);
    }
}
