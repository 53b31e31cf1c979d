/*
 * Holds API actions in a plain string-keyed dictionary that is exposed directly, so callers add
 * and look up entries themselves.
 */
using System.Collections.Generic;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server
{
    public class ApiRepository : IApiRepository
    {
        public IDictionary<string, IApiAction> Actions => mActions;
        private readonly IDictionary<string, IApiAction> mActions = new Dictionary<string, IApiAction>();
    }
}
