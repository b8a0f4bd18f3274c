/*
 * Declares three window block kinds, numbered zero to two in order.
 */
namespace Galsaria.Core;

public enum WindowBlock { FullScreen, Game, Terminal }
