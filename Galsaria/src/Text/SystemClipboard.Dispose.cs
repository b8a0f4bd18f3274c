namespace Galsaria.Text;

internal sealed partial class SystemClipboard
{
    /// <summary>
    /// Destroys the window on its own thread, where a pending paste still gets its last render,
    /// then ends that thread's message loop.
    /// </summary>
    public void Dispose()
    {
        _thread.Invoke(_window.Dispose);
        _thread.InvokeShutdown();
    }
}
