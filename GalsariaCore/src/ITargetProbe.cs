/*
 * Supplies target window facts synchronously and focus facts asynchronously, possibly null.
 */
using System.Threading.Tasks;

namespace Galsaria.Core;
public interface ITargetProbe
{
    WindowFacts Window();

    Task<FocusFacts?> Focus();
}
