namespace Galsaria.Settings;

/// <summary>The keyboard picture's spoken words.</summary>
/// <param name="Name">The picture's name.</param>
/// <param name="MarkedLeft">Said when the left Shift key is marked.</param>
/// <param name="MarkedRight">Said when the right Shift key is marked.</param>
internal sealed record KeyboardWords(string Name, string MarkedLeft, string MarkedRight);
