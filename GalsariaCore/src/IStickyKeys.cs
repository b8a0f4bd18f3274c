/*
 * Reads and sets a flags value, and reads a stored one; reads may be null.
 */
namespace Galsaria.Core;
public interface IStickyKeys
{
    uint? Read();

    bool Set(uint flags);

    uint? Stored();
}
