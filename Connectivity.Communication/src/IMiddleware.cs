/*
 * One pipeline step that receives the next delegate, which it may call or skip.
 */
using System.Threading.Tasks;

namespace Connectivity.Communication
{
    public interface IMiddleware
    {
        Task InvokeAsync(HttpContext context, RequestDelegate next);
    }
}
