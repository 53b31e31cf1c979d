/*
 * Pairs a subscription name with the handler given a pushed message's arguments, plus a target
 * object.
 */
using System;

namespace Connectivity.Communication
{
    public interface ISubscriptionDescriptor
    {
        string Name { get; set; }

        Action<object[]> Handler { get; set; }

        object Target { get; set; }
    }
}
