using System;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Provides interface for working with interface dependencies.
    /// </summary>
    public interface IInterfaceDependencies
    {
        /// <summary>
        /// Gets a value indicating whether has any dependent.
        /// </summary>
        bool HasDependents { get; }

        /// <summary>
        /// Gets system role by multiple lines(split by line.Environment.NewLine).
        /// </summary>
        string Dependents { get; }
    }
}
