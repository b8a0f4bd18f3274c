namespace Galsaria.Shell;

using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

// The seam's adapter over the update source: check, pending, download and apply.
internal sealed class VelopackFeed : IUpdateFeed
{
    private readonly UpdateManager manager;

    public VelopackFeed(UpdateManager manager)
        => this.manager = manager;

    public bool Polls => true;

    // The Velopack feed for this install, from the feed URL baked into the assembly's
    // metadata. Without one, or when the app is not installed, updates are off.
    public static VelopackFeed Installed()
    {
        // First attribute with the key wins.
        var url = typeof(VelopackFeed).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "GalsariaFeedUrl")?.Value;
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }
        var manager = new UpdateManager(new SimpleWebSource(url));
        return manager.IsInstalled ? new VelopackFeed(manager) : null;
    }

    public FeedRelease Pending()
        => manager.UpdatePendingRestart is { } asset ? Staged(asset) : null;

    public async Task<FeedRelease> Check()
    {
        var available = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
        // Null means there is no newer release on the feed.
        return available is null
            ? null
            : new(available.TargetFullRelease.Version.ToString(), available.TargetFullRelease.NotesMarkdown, available);
    }

    public async Task<FeedRelease> Download(FeedRelease available, CancellationToken cancellation)
    {
        // Handle is an UpdateInfo only for releases returned by Check. The releases from Pending
        // and Download hold a VelopackAsset, which Apply expects.
        var info = (UpdateInfo)available.Handle;
        // No progress callback is passed.
        await manager.DownloadUpdatesAsync(info, null, cancellation).ConfigureAwait(false);
        return Staged(info.TargetFullRelease);
    }

    // Applies the staged update silently once this process exits, relaunching if asked.
    public void Apply(FeedRelease staged, bool restart)
        => manager.WaitExitThenApplyUpdates((VelopackAsset)staged.Handle, true, restart, null);

    /// <summary>
    /// Releases built here carry the asset as Handle, which is the form Apply casts to.
    /// </summary>
    private static FeedRelease Staged(VelopackAsset asset)
        => new(asset.Version.ToString(), asset.NotesMarkdown, asset);
}
