namespace Galsaria.Chip;

/// <summary>
/// How the chip's symbols move. Off when the system turns animation off; otherwise Polite, under
/// which the working symbols both move and breathe (Moves and Breathes are Polite by other names).
/// </summary>
internal enum Motion
{
    Off,
    Polite,
    Moves = Polite,
    Breathes = Polite,
}
