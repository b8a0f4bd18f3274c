using System.Windows.Automation;

using Galsaria.Core;

using Thread = System.Threading.Thread;



namespace Galsaria.Text;



/// Reads the focused element through UI Automation, for targets the window's class cannot

/// describe: Chromium fields and other web views, where the platform reports the browser rather

/// than the control inside it. Each read runs on a thread of its own in a multithreaded

/// apartment, and only one read runs at a time.

internal sealed class TargetProbe : ITargetProbe
{
    private int _reading;

    public Task<FocusFacts?> Focus()

    {

        // Sets and tests in one step, so two callers can never both start a read.
        if (Interlocked.Exchange(ref _reading, 1) == 1)
        {
            return Task.FromResult<FocusFacts?>(null); // A previous read is stuck: do not pile threads up behind it.
        }

        // Continuations run off the probe thread, so callers' code never runs on it.
        var answer = new TaskCompletionSource<FocusFacts?>(TaskCreationOptions.RunContinuationsAsynchronously);

        var read = new Thread(() =>
        {
            FocusFacts? facts = null;
            try
            {
                facts = Read();
            }
            catch (Exception)
            {
                // Any UI Automation failure reads as "no facts".
                facts = null;
            }

            // Cleared before SetResult, so a continuation that calls Focus again can start a new
            // read.
            Volatile.Write(ref _reading, 0);
            answer.SetResult(facts);
        })

        {

            // A background thread, so a hung read does not keep the process alive.
            IsBackground = true,
            Name = "Focus probe"

        };



        // UI Automation client calls are made from the MTA, so they do not rely on this thread
        // pumping messages.
        read.SetApartmentState(ApartmentState.MTA);

        read.Start();

        return answer.Task;

    }



    private static FocusFacts? Read()
    {
        var element = AutomationElement.FocusedElement;
        if (element == null)
        {
            return null;
        }

        var type = element.Current.ControlType;

        // An element without the property returns a non-bool value, which counts as false.
        var hasText = element.GetCurrentPropertyValue(AutomationElement.IsTextPatternAvailableProperty) is bool available && available;

        // With ignoreDefaultValue, an unsupported pattern yields NotSupported, so null here means
        // unknown, not writable.
        var readOnly = element.GetCurrentPropertyValue(ValuePattern.IsReadOnlyProperty, true) as bool?;

        return new FocusFacts(type?.Id ?? 0, hasText, readOnly);

    }



    private static PixelBox Box(NativeMethods.NativeRect rect) => new(rect.Left, rect.Top, rect.Right, rect.Bottom);
}
