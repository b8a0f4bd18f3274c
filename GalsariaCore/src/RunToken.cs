namespace Galsaria.Core;

/// <summary>Identifies one run or menu of the welcome demo.</summary>
public readonly record struct RunToken
{
    private readonly int _value;
    /// <summary>
    /// Outside this assembly a token can only be passed along or left default.
    /// </summary>
    internal RunToken(int value) => _value = value;
}
