/*
 * Reads, writes and clears a stored session token; Read may return null.
 */
namespace Galsaria.Core;
public interface ICredentialStore
{
    string? Read();

    void Write(string sessionToken);

    void Clear();
}
