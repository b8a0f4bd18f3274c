/*
 * Requests a cancellable model reply for a rewrite of a selection, and prewarms.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Galsaria.Core;
public interface ITextModel
{
    Task<ModelReply> Reply(Rewrite rewrite, string selection, CancellationToken ct);

    void Prewarm();
}
