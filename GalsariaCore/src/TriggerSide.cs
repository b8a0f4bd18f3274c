/*
 * The left or right side a trigger gesture comes from.
 */
namespace Galsaria.Core;
public enum TriggerSide
{
    Left,
    Right,
}
