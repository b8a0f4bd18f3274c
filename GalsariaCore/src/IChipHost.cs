/*
 * Shows a chip for a state, optionally at an anchor rectangle.
 */
namespace Galsaria.Core;
public interface IChipHost
{
    IChip Show(ChipState state, Rect? anchor);
}
