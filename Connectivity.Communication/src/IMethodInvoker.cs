/*
 * Contract that runs the method a context describes, returning its result asynchronously.
 */
using System.Threading.Tasks;

namespace Connectivity.Communication
{
    public interface IMethodInvoker
    {
        Task<object> Invoke(MethodInvokeContext context);
    }
}
