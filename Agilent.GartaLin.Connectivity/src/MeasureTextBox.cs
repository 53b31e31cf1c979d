/*
 * Chooses a text box's tooltip by measuring its text: when the rendered text is wider than the
 * control, the tooltip shows the full text; otherwise it shows a caller-supplied default.
 */
using System.Windows.Forms;
using System.Drawing;

namespace Agilent.GartaLin.Connectivity
{
    public class MeasureTextBox
    {
        public MeasureTextBox()
        {
        }

        static public bool TextWiderThanBox(TextBox box) {
            using (Graphics graphics = box.CreateGraphics()) {
                SizeF size = new SizeF();
                size = graphics.MeasureString(box.Text, box.Font);
                // The measured width is truncated before comparing, so 120.7 measured pixels in a
                // 120-pixel-wide box counts as fitting.
                if ((int)size.Width > box.Size.Width)
                    return true;
                return false;
            }
        }

        static public void UpdateTooltip(TextBox textBox, string defaultTip, System.Windows.Forms.ToolTip tipControl) {
            bool wider = MeasureTextBox.TextWiderThanBox(textBox);
            if (wider) {
                tipControl.SetToolTip(textBox, textBox.Text);
            } else {
                tipControl.SetToolTip(textBox, defaultTip);
            }
        }

    }
}
