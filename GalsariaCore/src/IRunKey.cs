namespace Galsaria.Core;
public interface IRunKey
{
    /// <summary>The command Run launches — null when the value is absent or unreadable.</summary>
    string? Command(string name);

    void Write(string name, string command);

    void Delete(string name);

    /// <summary>
    /// May return null, like Command.
    /// </summary>
    byte[]? Approval(string name);
}
