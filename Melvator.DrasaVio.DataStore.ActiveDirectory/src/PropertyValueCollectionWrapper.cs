using System;
using System.Collections;
using System.DirectoryServices;

namespace Melvator.DrasaVio.DataStore.ActiveDirectory
{
    /// <summary>
    /// IPropertyValueCollection over System.DirectoryServices.
    /// </summary>
    class PropertyValueCollectionWrapper : IPropertyValueCollection
    {
        private readonly PropertyValueCollection values;

        public PropertyValueCollectionWrapper(PropertyValueCollection values)
        {
            this.values = values;
        }

        public bool Contains(Object value)
        {
            return values.Contains(value);
        }

        public int Add(Object value)
        {
            return values.Add(value);
        }

        /// <summary>
        /// Mono's Clear() sends nothing to the directory; a null Value removes the attribute.
        /// </summary>
        public void Clear()
        {
            values.Value = null;
        }

        public IEnumerator GetEnumerator()
        {
            return values.GetEnumerator();
        }
    }
}
