namespace Galsaria.Settings;

/// <summary>The settings window's panes, in tab order.</summary>
internal enum SettingsPane { General, Translate, Rewrite, Account }
