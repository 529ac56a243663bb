using System.Windows.Forms;
using Melvator.DrasaVio.Common;
using Tulpep.ActiveDirectoryObjectPicker;

namespace DrasaVioConfiguration
{
    public class Utils
    {
        /// <summary>
        /// Lets the user pick one directory object of the given types and locations; null when
        /// the picker is cancelled.
        /// </summary>
        public IdentityResolver ChooseItem(ObjectTypes objectTypes, Locations locations)
        {
            DirectoryObjectPickerDialog picker = new DirectoryObjectPickerDialog();
            picker.AllowedObjectTypes = objectTypes;
            picker.AllowedLocations = locations;
            if (picker.ShowDialog() != DialogResult.OK)
                return null;
            return new IdentityResolver(picker.SelectedObject.Path);
        }
    }
}
