using System;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;

namespace Melvator.DrasaVio.DataStore.Serialization
{
    /// <summary>
    /// Creates the keys of an XML file written by XmlExportOperation in a data store, each with the
    /// fields the file gives it. A key whose public ID the store already holds is left as it is and
    /// reported, as is a key the file gives wrongly or the store refuses. Progress is reported after
    /// each key; Cancel stops the import before the next one.
    /// </summary>
    public class XmlImportOperation : ImportExportOperation
    {
        private readonly IDataStore dataStore;
        private volatile bool cancelled;

        public event ProgressChangedEventHandler ReportProgress;

        public XmlImportOperation(string fileName, IDataStore dataStore)
            : base(ImportExportOperationType.Import, fileName)
        {
            this.dataStore = dataStore;
        }

        public void Cancel(object sender, EventArgs e)
        {
            cancelled = true;
        }

        public override void RunOperation()
        {
            XElement[] elements = XDocument.Load(FilePath).Root.Elements(KeyElement).ToArray();
            int imported = 0;
            for (int i = 0; i < elements.Length; i++)
            {
                if (cancelled)
                {
                    Summary.Details.Add("Stopping operation");
                    break;
                }
                DrasaVioKey key = new DrasaVioKey();
                DrasaVioKey.Fields fields = DrasaVioKey.Fields.None;
                try
                {
                    foreach (var property in KeyProperties)
                    {
                        XElement value = elements[i].Element(property.Name);
                        if (value != null)
                        {
                            property.SetValue(key, FromText(value.Value, property.PropertyType), null);
                            fields |= (DrasaVioKey.Fields)Enum.Parse(typeof(DrasaVioKey.Fields), property.Name);
                        }
                    }
                    if (key.PublicId == null)
                        Summary.Details.Add(string.Format("Key {0} has no public ID and was not imported.", i + 1));
                    else if (dataStore.RetrieveDrasaVioKey(key.PublicId, DrasaVioKey.Fields.PublicId) != null)
                        Summary.Details.Add(string.Format("Key {0} already exists and was not imported.", key.PublicId));
                    else
                    {
                        dataStore.CreateDrasaVioKey(key.PublicId, key, fields);
                        imported++;
                    }
                }
                catch (Exception e)
                {
                    Summary.Details.Add(string.Format("Key {0}: {1}", key.PublicId ?? (i + 1).ToString(), e.Message));
                }
                if (ReportProgress != null)
                    ReportProgress(this, new ProgressChangedEventArgs((i + 1) * 100 / elements.Length,
                        string.Format("Imported {0} of {1} keys...", imported, elements.Length)));
            }
            Summary.Message = string.Format("Imported {0} of {1} keys.", imported, elements.Length);
        }
    }
}
