/*
 * An inline text editor placed over the canvas, with pickers for font, size and bold plus apply
 * and cancel buttons. These buttons call ApplyRequested or CancelRequested with the control
 * itself, and nothing happens while those are unset. The editor previews the chosen font scaled by
 * the canvas zoom, so the preview matches how large the text will be on screen.
 */
namespace PrintScreen;

internal sealed class TextOverlayControl : UserControl
{
    private readonly TextBox _editor = new();
    private readonly ComboBox _fontPicker = new();
    private readonly ComboBox _sizePicker = new();
    private readonly CheckBox _boldBox = new();
    private readonly float _zoom;

    public TextOverlayControl(Color color, float zoom)
    {
        _zoom = zoom;
        TextColor = color;
        Size = new Size(320, 130);
        BackColor = Color.FromArgb(245, 245, 245);
        BorderStyle = BorderStyle.FixedSingle;
        var options = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30, WrapContents = false };
        _fontPicker.DropDownStyle = ComboBoxStyle.DropDownList;
        _fontPicker.Width = 110;
        _fontPicker.Items.AddRange(["Segoe UI", "Arial", "Times New Roman", "Courier New"]);
        // The initial selections are made before the change handlers are attached further down, so
        // no font update runs while the size picker is still empty.
        _fontPicker.SelectedIndex = 0;
        _sizePicker.DropDownStyle = ComboBoxStyle.DropDownList;
        _sizePicker.Width = 50;
        _sizePicker.Items.AddRange(["12", "16", "20", "24", "32", "48", "72"]);
        // The string "24" matches the item added above, so it becomes the selection.
        _sizePicker.SelectedItem = "24";
        _boldBox.Text = "Đậm";
        _boldBox.AutoSize = true;
        var apply = new Button { Text = "✓", Width = 30 };
        var cancel = new Button { Text = "✕", Width = 30 };
        apply.Click += (_, _) => ApplyRequested?.Invoke(this);
        cancel.Click += (_, _) => CancelRequested?.Invoke(this);
        _fontPicker.SelectedIndexChanged += (_, _) => UpdateEditorFont();
        _sizePicker.SelectedIndexChanged += (_, _) => UpdateEditorFont();
        _boldBox.CheckedChanged += (_, _) => UpdateEditorFont();
        options.Controls.AddRange([_fontPicker, _sizePicker, _boldBox, apply, cancel]);
        _editor.Multiline = true;
        _editor.Dock = DockStyle.Fill;
        _editor.ForeColor = color;
        Controls.Add(_editor);
        Controls.Add(options);
        UpdateEditorFont();
    }

    public Action<TextOverlayControl>? ApplyRequested { get; set; }
    public Action<TextOverlayControl>? CancelRequested { get; set; }
    public string EnteredText => _editor.Text;
    /// <summary>
    /// The bounds are relative to this overlay, not to the canvas.
    /// </summary>
    public Rectangle TextAreaBounds => _editor.Bounds;
    public string SelectedFontFamily => (string)_fontPicker.SelectedItem;
    /// <summary>
    /// The item strings are whole numbers, so parsing always succeeds.
    /// </summary>
    public float SelectedFontSize => float.Parse((string)_sizePicker.SelectedItem);
    public bool Bold => _boldBox.Checked;
    public Color TextColor { get; }

    public void FocusEditor() => _editor.Focus();

    private void UpdateEditorFont()
        => _editor.Font = new Font(SelectedFontFamily, Math.Max(1f, SelectedFontSize * _zoom), Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
}
