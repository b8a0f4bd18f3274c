/*
 * Checks window admission synchronously and focus admission asynchronously.
 */
using System.Threading.Tasks;

namespace Galsaria.Core;
public interface ITargetGate
{
    bool AdmitsWindow();

    Task<bool> AdmitsFocus();
}
