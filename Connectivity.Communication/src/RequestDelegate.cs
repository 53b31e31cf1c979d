/*
 * Signature of one asynchronous step that handles a request context.
 */
using System.Threading.Tasks;

namespace Connectivity.Communication
{
    
    public delegate Task RequestDelegate(HttpContext context);
}
