/*
 * Holds three Rgb colours as one immutable record compared by value.
 */
namespace Galsaria.Core;

public sealed record LiningIcon(Rgb C, Rgb Deep, Rgb Hi);
