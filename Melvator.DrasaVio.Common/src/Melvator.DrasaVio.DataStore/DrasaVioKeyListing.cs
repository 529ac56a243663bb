using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Melvator.DrasaVio.DataStore
{
    /// <summary>
    /// The management program's key listing for a store that reads keys one by one: which keys a
    /// search keeps, their order, and the handle of the calls (disposing it cancels them).
    /// </summary>
    public sealed class DrasaVioKeyListing : IDisposable
    {
        private volatile bool cancelled;

        /// <summary>
        /// A null handle is given a new one; a disposed one cancels the call.
        /// </summary>
        public static DrasaVioKeyListing Start(ref IDisposable handle)
        {
            if (handle == null)
                handle = new DrasaVioKeyListing();
            DrasaVioKeyListing call = (DrasaVioKeyListing)handle;
            call.ThrowIfCancelled();
            return call;
        }

        public void Dispose()
        {
            cancelled = true;
        }

        public void ThrowIfCancelled()
        {
            if (cancelled)
                throw new OperationCanceledException();
        }

        /// <summary>
        /// The fields a listed key must carry besides the requested ones: its public ID, its type
        /// and the searched and sorted fields.
        /// </summary>
        public static DrasaVioKey.Fields FieldsToRead(DrasaVioKey.Fields searchProperty, DrasaVioKey.Fields sortProperty)
        {
            return DrasaVioKey.Fields.PublicId | DrasaVioKey.Fields.TokenType | searchProperty | sortProperty;
        }

        /// <summary>
        /// RecoveryOath tokens are left out unless includeRecovery is set. With searchProperty None
        /// every other key is kept. Otherwise a key is kept when one of the searched fields
        /// matches: without search text, a null field matches if includeNull is set and a set
        /// field if it is not (the Unassigned and Assigned lists); with search text, a field whose
        /// text contains it, ignoring case, matches, and a null field too if includeNull is set.
        /// </summary>
        public static bool Keeps(DrasaVioKey key, string search, DrasaVioKey.Fields searchProperty, bool includeRecovery, bool includeNull)
        {
            if (!includeRecovery && key.TokenType == DrasaVioKey.TokenTypes.RecoveryOath)
                return false;
            if (searchProperty == DrasaVioKey.Fields.None)
                return true;
            foreach (DrasaVioKey.Fields field in Enum.GetValues(typeof(DrasaVioKey.Fields)))
            {
                // Single fields that are properties of the key only.
                if (field == DrasaVioKey.Fields.None || (field & (field - 1)) != 0 ||
                    (searchProperty & field) != field || typeof(DrasaVioKey).GetProperty(field.ToString()) == null)
                    continue;
                object value = GetFieldValue(key, field);
                if (value == null ? includeNull :
                    search == null ? !includeNull :
                    Convert.ToString(value, CultureInfo.InvariantCulture).IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// By the sortProperty field, nulls first when ascending, and by public ID where that
        /// field is equal.
        /// </summary>
        public static void Sort(List<DrasaVioKey> keys, DrasaVioKey.Fields sortProperty, bool ascending)
        {
            keys.Sort((a, b) =>
            {
                int order = CompareValues(GetFieldValue(a, sortProperty), GetFieldValue(b, sortProperty));
                if (order == 0)
                    order = String.CompareOrdinal(a.PublicId, b.PublicId);
                return ascending ? order : -order;
            });
        }

        /// <summary>
        /// The key's property named as the field, or null where there is none. A timestamp never
        /// stored (DateTime.MinValue) counts as null.
        /// </summary>
        private static object GetFieldValue(DrasaVioKey key, DrasaVioKey.Fields field)
        {
            PropertyInfo property = typeof(DrasaVioKey).GetProperty(field.ToString());
            object value = property == null ? null : property.GetValue(key, null);
            return value is DateTime && (DateTime)value == DateTime.MinValue ? null : value;
        }

        /// <summary>
        /// Null sorts first, text (and values without an order) by text ignoring case, the rest
        /// by their own order.
        /// </summary>
        private static int CompareValues(object a, object b)
        {
            if (a == null || b == null)
                return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            if (a is string || !(a is IComparable))
                return String.Compare(Convert.ToString(a, CultureInfo.InvariantCulture),
                                      Convert.ToString(b, CultureInfo.InvariantCulture),
                                      StringComparison.CurrentCultureIgnoreCase);
            return ((IComparable)a).CompareTo(b);
        }
    }
}
