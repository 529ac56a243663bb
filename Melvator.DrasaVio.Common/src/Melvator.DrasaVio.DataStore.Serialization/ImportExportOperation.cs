using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;

namespace Melvator.DrasaVio.DataStore.Serialization
{
    public enum ImportExportOperationType
    {
        Import,
        Export
    }

    /// <summary>
    /// The outcome of an operation: a closing message and a line for each key it could not handle.
    /// </summary>
    public class ImportExportSummary
    {
        private readonly List<string> details = new List<string>();

        public string Message { get; set; }

        public IList<string> Details
        {
            get { return details; }
        }
    }

    /// <summary>
    /// Moves keys between a data store and an XML file: a DrasaVioKeys root holding one DrasaVioKey
    /// element per key, whose child elements are the key's set properties, each named as its
    /// property (and its DrasaVioKey.Fields member). Numbers and token types are written as
    /// integers, times in round-trip form. RunOperation runs on a worker thread.
    /// </summary>
    public abstract class ImportExportOperation
    {
        protected const string RootElement = "DrasaVioKeys";
        protected const string KeyElement = "DrasaVioKey";

        /// <summary>
        /// The key's stored properties, in declaration order.
        /// </summary>
        protected static readonly PropertyInfo[] KeyProperties = typeof(DrasaVioKey).GetProperties()
            .Where(p => p.Name != "RequestedFields").ToArray();

        private readonly ImportExportSummary summary = new ImportExportSummary();

        protected ImportExportOperation(ImportExportOperationType operationType, string filePath)
        {
            OperationType = operationType;
            FilePath = filePath;
        }

        public ImportExportOperationType OperationType { get; private set; }

        public string FilePath { get; private set; }

        public ImportExportSummary Summary
        {
            get { return summary; }
        }

        public abstract void RunOperation();

        /// <summary>
        /// The text of a property value, or null for a value that is not set (a time never set
        /// included).
        /// </summary>
        protected static string ToText(object value)
        {
            if (value == null || (value is DateTime && (DateTime)value == DateTime.MinValue))
                return null;
            if (value is DateTime)
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            if (value is Enum)
                return Convert.ToInt32(value).ToString(CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        protected static object FromText(string text, Type type)
        {
            Type valueType = Nullable.GetUnderlyingType(type) ?? type;
            if (valueType == typeof(string))
                return text;
            if (valueType == typeof(DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (valueType == typeof(IPAddress))
                return IPAddress.Parse(text);
            int number = int.Parse(text, CultureInfo.InvariantCulture);
            return valueType.IsEnum ? Enum.ToObject(valueType, number) : (object)number;
        }
    }
}
