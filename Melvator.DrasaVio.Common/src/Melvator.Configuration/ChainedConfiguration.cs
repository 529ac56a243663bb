/*
 * Layers two configurations: values and children come from first, second fills any gaps, and
 * writes land only in first. The chain owns both, so disposing it disposes both.
 */
using System.Collections.Generic;
using System.Linq;

namespace Melvator.Configuration
{
    /// <summary>
    /// Reads from first, then from second for values that first lacks. Children of the same name
    /// are chained the same way; writes go to first.
    /// </summary>
    public class ChainedConfiguration : IConfiguration
    {
        private readonly IConfiguration first;
        private readonly IConfiguration second;

        public ChainedConfiguration(IConfiguration first, IConfiguration second)
        {
            this.first = first;
            this.second = second;
        }

        public string Name
        {
            get { return first.Name; }
        }

        public string this[string name]
        {
            // Only null counts as missing, so a null in first falls through to second, but an
            // empty string in first is returned as it is.
            get { return first[name] ?? second[name]; }
            set { first[name] = value; }
        }

        public IEnumerable<IConfiguration> Children
        {
            get
            {
                // Names match without regard to case, so "Keys" in first and "keys" in second give
                // one chained child. Each enumerated child is disposed as soon as its name is
                // read, then reopened through GetChild.
                var names = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                foreach (IConfiguration child in first.Children.Concat(second.Children))
                {
                    string name = child.Name;
                    child.Dispose();
                    if (names.Add(name))
                    {
                        yield return GetChild(name);
                    }
                }
            }
        }

        public IConfiguration GetChild(string name)
        {
            IConfiguration firstChild = first.GetChild(name);
            IConfiguration secondChild = second.GetChild(name);
            // Returns whichever side has the child, or null when neither does. The two are chained
            // only when both have it.
            if (firstChild == null) return secondChild;
            if (secondChild == null) return firstChild;
            return new ChainedConfiguration(firstChild, secondChild);
        }

        public void Dispose()
        {
            first.Dispose();
            second.Dispose();
        }
    }
}
