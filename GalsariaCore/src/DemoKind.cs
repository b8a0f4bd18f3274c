/*
 * Names the two gesture kinds a welcome demo step can expect.
 */
namespace Galsaria.Core;

public enum DemoKind { DoubleTap, Hold }
