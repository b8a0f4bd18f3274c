namespace Galsaria.Core;

/// <summary>
/// A key transition as an application sees it, produced by whatever hook the platform runs.
/// </summary>
/// <param name="VirtualKey">Win32 virtual-key code.</param>
/// <param name="IsOwn">The hook stamped this as a transition this application injected itself,
/// so that when it is echoed back it is left alone.</param>
public readonly record struct KeyEvent(int VirtualKey, bool IsUp, bool IsOwn);
