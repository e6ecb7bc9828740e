/*
 * A modal dialog that asks for text, a font size and bold.
 */
namespace PrintScreen;

internal sealed class TextInputDialog : Form
{
    private readonly TextBox _text = new() { Multiline = true, Dock = DockStyle.Fill };
    /// <summary>
    /// Size is limited to 8 through 200 and starts at 24.
    /// </summary>
    private readonly NumericUpDown _size = new() { Minimum = 8, Maximum = 200, Value = 24, Width = 60 };
    private readonly CheckBox _bold = new() { Text = "Đậm", AutoSize = true };

    public TextInputDialog(Color color)
    {
        Text = "Nhập chữ";
        ClientSize = new Size(360, 160);
        StartPosition = FormStartPosition.CenterParent;
        _text.ForeColor = color;
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Hủy", DialogResult = DialogResult.Cancel };
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 32 };
        bottom.Controls.AddRange([new Label { Text = "Cỡ:", AutoSize = true }, _size, _bold, ok, cancel]);
        // The text box is added before the bottom bar, so the bar docks first and the box fills
        // the rest.
        Controls.Add(_text);
        Controls.Add(bottom);
        // The text box is multiline but does not accept Return, so Enter presses OK and Esc
        // presses the cancel button.
        AcceptButton = ok;
        CancelButton = cancel;
    }

    public string EnteredText => _text.Text;
    public float FontSize => (float)_size.Value;
    public bool Bold => _bold.Checked;
}
