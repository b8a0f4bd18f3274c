namespace Galsaria.Chip;

/// <summary>
/// How the chip's symbols move. Off when the system turns animation off; otherwise Polite, under
/// which the working symbols move (Moves is Polite by another name). Under Breathes they only pulse.
/// </summary>
internal enum Motion
{
    Off,
    Polite,
    Moves = Polite,
    Breathes,
}
