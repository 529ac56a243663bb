using System.Drawing;
using System.Windows.Forms;

namespace Melvator.DrasaVio.Common.UI
{
    /// <summary>
    /// A text box that shows its Cue in grey while it is empty and has no focus. The cue is drawn
    /// after the box paints itself, so it never becomes the box's text.
    /// </summary>
    public class CueTextBox : TextBox
    {
        private const int WM_PAINT = 0x000F;
        private string cue;

        public string Cue
        {
            get { return cue; }
            set
            {
                cue = value;
                Invalidate();
            }
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == WM_PAINT)
                DrawCue(this, cue);
        }

        /// <summary>
        /// Draws the cue in grey over a box that has painted itself, while it is empty and has no focus.
        /// </summary>
        public static void DrawCue(TextBox box, string cue)
        {
            if (!string.IsNullOrEmpty(cue) && box.TextLength == 0 && !box.Focused)
            {
                using (Graphics graphics = box.CreateGraphics())
                    TextRenderer.DrawText(graphics, cue, box.Font, box.ClientRectangle, SystemColors.GrayText, box.BackColor, TextFormatFlags.Left);
            }
        }

        protected override void OnGotFocus(System.EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(System.EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }
    }
}
