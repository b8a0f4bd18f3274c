namespace Galsaria.Shell;

// The feed's types, translated at the adapter boundary into just what the update prompt
// and the pending-update startup path read. Handle carries the matching Velopack object
// back into the adapter for Download and Apply.
internal sealed record FeedRelease(string Version, string Notes, object Handle);
