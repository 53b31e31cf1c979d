using System;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// Mono Tools use this class to decide whether a class should be preserved or not.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Constructor | AttributeTargets.Method)]
    internal sealed class PreserveAttribute : Attribute
    {
        private bool conditional;
        private bool allMembers;

        public bool Conditional
        {
            get { return conditional; }
            set { conditional = value; }
        }

        public bool AllMembers
        {
            get { return allMembers; }
            set { allMembers = value; }
        }
    }
}
