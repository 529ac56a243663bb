/*
 * Holds one attribute's values, which callers can enumerate, test for a given value, append to or
 * empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Melvator.DrasaVio.DataStore.ActiveDirectory
{
    interface IPropertyValueCollection : System.Collections.IEnumerable
    {
        bool Contains(Object value);
        int Add(Object value);
        void Clear();
    }
}
