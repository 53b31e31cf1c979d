/*
 * Contract that creates middleware by type and later releases each instance it made.
 */
using System;

namespace Connectivity.Communication
{
    public interface IMiddlewareFactory
    {
        IMiddleware Create(Type middlewareType);

        void Release(IMiddleware middleware);
    }
}
