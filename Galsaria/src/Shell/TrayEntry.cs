namespace Galsaria.Shell;

// One row of the tray menu: its automation id, its words, and what it does (null: shown disabled).
internal sealed record TrayEntry(string Id, string Title, Action? Invoke);
