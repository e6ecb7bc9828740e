/*
 * A fixed-size dialog that shows one message centred above an OK button that closes it; Enter
 * presses OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DRARELOR.CPF.Update
{
    public class FrmMessageBox : Form
    {
        public FrmMessageBox(string message)
        {
            Text = "提示信息";
            ClientSize = new Size(360, 140);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            var ok = new Button { Text = "确定", Dock = DockStyle.Bottom };
            ok.Click += (s, e) => Close();
            // The label is added before the bottom-docked button, so the button docks first and
            // the label fills the remaining space.
            Controls.Add(new Label { Text = message, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
