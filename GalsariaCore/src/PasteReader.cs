/*
 * Three cases for who reads a paste: the target, no window, another.
 */
namespace Galsaria.Core;
public enum PasteReader
{
    Target,
    NoWindow,
    Other,
}
