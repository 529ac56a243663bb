/*
 * An in-memory configuration whose keys ignore case, so a value set as "Port" reads back under
 * "port". It has an empty name, no children and nothing to release on Dispose.
 */
using System;
using System.Collections.Generic;

namespace Melvator.Configuration
{
    /// <summary>
    /// Values held in memory, with no children.
    /// </summary>
    public class DictionaryConfiguration : IConfiguration
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Name
        {
            get { return ""; }
        }

        public string this[string name]
        {
            get
            {
                string value;
                return values.TryGetValue(name, out value) ? value : null;
            }
            // Setting an existing name replaces its value. Setting null stores null, which reads
            // the same as a missing value.
            set { values[name] = value; }
        }

        public IEnumerable<IConfiguration> Children
        {
            get { return new IConfiguration[0]; }
        }

        public IConfiguration GetChild(string name)
        {
            return null;
        }

        public void Dispose()
        {
        }
    }
}
