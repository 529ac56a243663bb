// Stand-in for the Tulpep.ActiveDirectoryObjectPicker package (not on NuGet), which shows the
// Windows object picker (DsObjectPicker, COM). This one asks for the object's name: "DOMAIN\name",
// or "name" of the user's own domain (the machine's own name where none is joined, as the Windows
// picker then offers the local computer's accounts). The object comes back as its WinNT path.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Tulpep.ActiveDirectoryObjectPicker
{
    [Flags]
    public enum ObjectTypes
    {
        Users = 0x1,
    }

    [Flags]
    public enum Locations
    {
        JoinedDomain = 0x2,
    }

    public class DirectoryObject
    {
        internal DirectoryObject(string path)
        {
            Path = path;
        }

        /// <summary>WinNT://DOMAIN/name</summary>
        public string Path { get; private set; }
    }

    public class DirectoryObjectPickerDialog
    {
        public ObjectTypes AllowedObjectTypes { get; set; }
        public Locations AllowedLocations { get; set; }
        public DirectoryObject SelectedObject { get; private set; }

        public DialogResult ShowDialog()
        {
            using (Form form = new Form())
            {
                Label label = new Label { Text = "Name of the object (DOMAIN\\name or name):", Location = new Point(12, 12), AutoSize = true };
                TextBox name = new TextBox { Name = "objectName", Location = new Point(12, 36), Width = 320 };
                Button ok = new Button { Name = "okButton", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(176, 70) };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(257, 70) };
                form.Text = string.Format("Select Object ({0}, {1})", AllowedObjectTypes, AllowedLocations);
                form.ClientSize = new Size(344, 105);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterParent;
                form.Controls.AddRange(new Control[] { label, name, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                DialogResult result = form.ShowDialog();
                string text = name.Text.Trim();
                if (result != DialogResult.OK || text.Length == 0)
                    return DialogResult.Cancel;
                int slash = text.IndexOf('\\');
                string domain = slash < 0 ? Environment.UserDomainName : text.Substring(0, slash);
                SelectedObject = new DirectoryObject("WinNT://" + domain + "/" + text.Substring(slash + 1));
                return result;
            }
        }
    }
}
