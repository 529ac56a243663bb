/*
 * Adapts a DirectoryServices PropertyCollection. The indexer wraps that property's values in a new
 * PropertyValueCollectionWrapper on every read, and Contains is passed straight through.
 */
using System;
using System.DirectoryServices;

namespace Melvator.DrasaVio.DataStore.ActiveDirectory
{
    /// <summary>
    /// IPropertyCollection over System.DirectoryServices.
    /// </summary>
    class PropertyCollectionWrapper : IPropertyCollection
    {
        private readonly PropertyCollection properties;

        public PropertyCollectionWrapper(PropertyCollection properties)
        {
            this.properties = properties;
        }

        public IPropertyValueCollection this[String propertyName]
        {
            get { return new PropertyValueCollectionWrapper(properties[propertyName]); }
        }

        public bool Contains(String propertyName)
        {
            return properties.Contains(propertyName);
        }
    }
}
