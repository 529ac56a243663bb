using System;
using System.Collections.Generic;

namespace Melvator.Configuration
{
    /// <summary>
    /// A named set of string values with named children. A missing value reads as null.
    /// </summary>
    public interface IConfiguration : IDisposable
    {
        string Name { get; }
        string this[string name] { get; set; }
        IEnumerable<IConfiguration> Children { get; }

        /// <summary>
        /// The named child, or null when there is none.
        /// </summary>
        IConfiguration GetChild(string name);
    }

    /// <summary>
    /// An object that takes its settings from an IConfiguration.
    /// </summary>
    public interface IConfigurable
    {
        void Configure(IConfiguration config);
    }
}
