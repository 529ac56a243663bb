using System.Drawing;
using System.Windows.Forms;
using Melvator.DrasaVio.Common.UI;

namespace DrasaVioManagementUI
{
    /// <summary>
    /// A tool strip text box that shows its Cue in grey while it is empty and has no focus, drawn
    /// after its text box paints itself.
    /// </summary>
    public class CustomToolStripTextBox : ToolStripTextBox
    {
        private readonly CueWindow cueWindow;

        public CustomToolStripTextBox()
        {
            cueWindow = new CueWindow(TextBox);
        }

        /// <summary>
        /// The width stays the one set; only the height follows the text box.
        /// </summary>
        public override Size GetPreferredSize(Size constrainingSize)
        {
            return new Size(Width, base.GetPreferredSize(constrainingSize).Height);
        }

        public string Cue
        {
            get { return cueWindow.Cue; }
            set
            {
                cueWindow.Cue = value;
                TextBox.Invalidate();
            }
        }

        private class CueWindow : NativeWindow
        {
            private const int WM_PAINT = 0x000F;
            private readonly TextBox box;

            public CueWindow(TextBox box)
            {
                this.box = box;
                box.HandleCreated += (sender, e) => AssignHandle(box.Handle);
                box.HandleDestroyed += (sender, e) => ReleaseHandle();
                box.GotFocus += (sender, e) => box.Invalidate();
                box.LostFocus += (sender, e) => box.Invalidate();
            }

            public string Cue { get; set; }

            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);
                if (m.Msg == WM_PAINT)
                    CueTextBox.DrawCue(box, Cue);
            }
        }
    }
}
