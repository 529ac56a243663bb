using System.Collections.Generic;
using System.Reflection;
using System.Xml;

namespace Melvator.DrasaVio.DataStore.Serialization
{
    /// <summary>
    /// Writes keys to an XML file. Given a data store, each key is read from it again in full (the
    /// listed items may lack their secrets) and a key no longer there is reported and left out;
    /// without one, the keys are written as given.
    /// </summary>
    public class XmlExportOperation : ImportExportOperation
    {
        private readonly IDataStore dataStore;
        private readonly ICollection<DrasaVioKey> items;

        public XmlExportOperation(string fileName, ICollection<DrasaVioKey> items)
            : this(fileName, null, items)
        {
        }

        public XmlExportOperation(string fileName, IDataStore dataStore, ICollection<DrasaVioKey> items)
            : base(ImportExportOperationType.Export, fileName)
        {
            this.dataStore = dataStore;
            this.items = items;
        }

        public override void RunOperation()
        {
            int exported = 0;
            using (XmlWriter writer = XmlWriter.Create(FilePath, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteStartElement(RootElement);
                foreach (DrasaVioKey item in items)
                {
                    DrasaVioKey key = dataStore == null ? item : dataStore.RetrieveDrasaVioKey(item.PublicId, DrasaVioKey.Fields.All);
                    if (key == null)
                    {
                        Summary.Details.Add(string.Format("Key {0} no longer exists and was not exported.", item.PublicId));
                        continue;
                    }
                    writer.WriteStartElement(KeyElement);
                    foreach (PropertyInfo property in KeyProperties)
                    {
                        string text = ToText(property.GetValue(key, null));
                        if (text != null)
                            writer.WriteElementString(property.Name, text);
                    }
                    writer.WriteEndElement();
                    exported++;
                }
                writer.WriteEndElement();
            }
            Summary.Message = string.Format("Exported {0} keys.", exported);
        }
    }
}
