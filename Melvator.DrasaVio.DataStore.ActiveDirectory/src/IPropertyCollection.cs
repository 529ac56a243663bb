/*
 * Maps attribute names to a directory entry's value collections, and tests whether one is present.
 */
using System;

namespace Melvator.DrasaVio.DataStore.ActiveDirectory
{
    interface IPropertyCollection
    {
        IPropertyValueCollection this[String propertyName] { get; }

        bool Contains(String propertyName);
    }
}
