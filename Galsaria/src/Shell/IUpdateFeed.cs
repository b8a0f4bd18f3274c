namespace Galsaria.Shell;

using System.Threading;
using System.Threading.Tasks;

// The update source as the update flow sees it: check, pending, download and apply.
internal interface IUpdateFeed
{
    /// <summary>Whether the feed is worth checking on a timer.</summary>
    bool Polls { get; }

    /// <summary>A release already downloaded and waiting for a restart, or null.</summary>
    FeedRelease Pending();

    /// <summary>The newer release on the feed, or null when there is none.</summary>
    Task<FeedRelease> Check();

    /// <summary>Downloads a release from Check and returns it staged for Apply.</summary>
    Task<FeedRelease> Download(FeedRelease available, CancellationToken cancellation);

    /// <summary>Applies the staged release once this process exits, relaunching if asked.</summary>
    void Apply(FeedRelease staged, bool restart);
}
