/*
 * Runs a modal image editor over a copy of a bitmap: a scrollable, zoomable canvas shows the
 * working image, and mouse, toolbar and keyboard input draw annotations, crop, blur, rotate or
 * recolour it. Every coordinate from the canvas is divided by the zoom factor and clamped to the
 * image, so edits always land in image pixels, while drag previews are painted in scaled canvas
 * coordinates and nothing touches the bitmap until the mouse is released. Each change first pushes
 * a copy of the bitmap onto a capped undo stack and clears redo. ReplaceImage is the single point
 * where the working bitmap is swapped and resized on screen. On save, a fresh copy is exposed
 * through ResultImage and the dialog result is set to OK.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PrintScreen;

internal sealed class ImageEditorForm : Form
{
    /// <summary>
    /// Scrollable dark container for the canvas. AutoScroll lets images larger than the window be
    /// panned.
    /// </summary>
    private readonly Panel _viewport = new();
    /// <summary>
    /// Shows _image stretched to the zoomed size, so the control's size alone sets the on-screen
    /// scale.
    /// </summary>
    private readonly PictureBox _canvas = new();
    private readonly ToolStrip _toolbar = new();
    private readonly ToolStripLabel _colorPreview = new();
    private readonly ToolStripComboBox _widthPicker = new();
    private readonly ToolStripComboBox _zoomPicker = new();
    /// <summary>
    /// Lets SelectTool find and highlight the button for any tool. AddTool fills it, one button per
    /// tool.
    /// </summary>
    private readonly Dictionary<EditorTool, ToolStripButton> _toolButtons = new();
    /// <summary>
    /// Snapshots taken before each edit, newest on top. PushUndo trims it to 30 and disposes
    /// whatever it drops.
    /// </summary>
    private readonly Stack<Bitmap> _undo = new();
    private readonly Stack<Bitmap> _redo = new();
    /// <summary>
    /// The working bitmap. The form owns it and disposes it whenever ReplaceImage swaps it or the
    /// form is disposed.
    /// </summary>
    private Bitmap _image;
    /// <summary>
    /// Bitmap chosen for the insert tool. It stays loaded between uses until another file replaces
    /// it.
    /// </summary>
    private Bitmap? _insertImage;
    private EditorTool _tool = EditorTool.Rectangle;
    private Color _color = Color.Red;
    private float _zoom = 1f;
    /// <summary>
    /// The one open text editor on the canvas, if any. Zoom changes, tool changes and saving commit
    /// it first.
    /// </summary>
    private TextOverlayControl? _textOverlay;
    /// <summary>
    /// Drag anchor, latest pointer and previous freehand point, all in image pixels rather than
    /// canvas pixels.
    /// </summary>
    private Point _start;
    private Point _current;
    private Point _last;
    private bool _dragging;
    /// <summary>
    /// Next number for a callout badge. It starts at 1 and is never reset while the form lives, so
    /// badges keep counting even after an undo.
    /// </summary>
    private int _calloutNumber = 1;

    public ImageEditorForm(Bitmap source, Screen? screen = null)
    {
        // Copies the source so the caller keeps ownership of its bitmap. The editor then disposes
        // only its own copy.
        _image = new Bitmap(source);
        Text = "Chỉnh sửa ảnh — PrintScreen";
        StartPosition = FormStartPosition.Manual;
        // Sizes the window to the given screen, or else to the screen under the cursor.
        var workingArea = (screen ?? Screen.FromPoint(Cursor.Position)).WorkingArea;
        // Clamps 86% of the work area to 720–1100 px wide and 82% to 500–740 px tall. For example,
        // a 1920×1040 area gives 1651→1100 and 852→740, and the window is centred in the remaining
        // space.
        var editorWidth = Math.Min(1100, Math.Max(720, (int)(workingArea.Width * .86)));
        var editorHeight = Math.Min(740, Math.Max(500, (int)(workingArea.Height * .82)));
        Bounds = new Rectangle(
            workingArea.Left + (workingArea.Width - editorWidth) / 2,
            workingArea.Top + (workingArea.Height - editorHeight) / 2,
            editorWidth,
            editorHeight);
        MinimumSize = new Size(720, 500);
        // Lets Editor_KeyDown see shortcuts before the focused child control, such as the text
        // overlay, handles them.
        KeyPreview = true;
        BuildToolbar();
        _viewport.Dock = DockStyle.Fill;
        _viewport.AutoScroll = true;
        _viewport.BackColor = Color.FromArgb(35, 37, 42);
        _canvas.SizeMode = PictureBoxSizeMode.StretchImage;
        _canvas.Image = _image;
        // A 24 px margin on each side. FitImageToWindow subtracts the total of 48 px when it
        // measures the space available.
        _canvas.Location = new Point(24, 24);
        _canvas.Cursor = Cursors.Cross;
        _canvas.MouseDown += Canvas_MouseDown;
        _canvas.MouseMove += Canvas_MouseMove;
        _canvas.MouseUp += Canvas_MouseUp;
        _canvas.Paint += Canvas_Paint;
        _viewport.Controls.Add(_canvas);
        Controls.Add(_viewport);
        Controls.Add(_toolbar);
        UpdateCanvasSize();
        KeyDown += Editor_KeyDown;
        // Fitting waits for Shown because only then does the docked viewport have its real client
        // size.
        Shown += (_, _) => FitImageToWindow();
    }

    /// <summary>
    /// Set only by SaveAndClose to a new copy of the working image, and never disposed by this
    /// form. It stays null when the editor is cancelled.
    /// </summary>
    public Bitmap? ResultImage { get; private set; }

    private void BuildToolbar()
    {
        _toolbar.Dock = DockStyle.Top;
        _toolbar.GripStyle = ToolStripGripStyle.Hidden;
        _toolbar.AutoSize = false;
        _toolbar.Height = 40;
        _toolbar.Padding = new Padding(6, 2, 6, 2);
        _toolbar.ImageScalingSize = new Size(18, 18);
        _toolbar.LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;
        AddTool("✎", "Bút", EditorTool.Pen);
        AddTool("▰", "Đánh dấu", EditorTool.Highlighter);
        AddTool("╱", "Đường thẳng", EditorTool.Line);
        AddTool("➜", "Mũi tên", EditorTool.Arrow);
        AddTool("▭", "Chữ nhật", EditorTool.Rectangle);
        AddTool("○", "Elip", EditorTool.Ellipse);
        AddTool("T", "Chữ", EditorTool.Text);
        AddTool("①", "Đánh số", EditorTool.Callout);
        // The insert tool first asks for a file through SelectInsertImage. AddTool then selects
        // the tool only once an image is loaded.
        AddTool("⊕", "Chèn ảnh", EditorTool.InsertImage, SelectInsertImage);
        AddTool("⌗", "Cắt", EditorTool.Crop);
        AddTool("▦", "Làm mờ pixel", EditorTool.Pixelate);
        AddTool("◫", "Làm mờ mềm", EditorTool.Blur);
        _toolbar.Items.Add(new ToolStripSeparator());
        var pickColor = IconButton("●", "Chọn màu");
        pickColor.Click += (_, _) => ChooseColor();
        _colorPreview.Text = "■";
        _colorPreview.ForeColor = _color;
        _toolbar.Items.Add(pickColor);
        _toolbar.Items.Add(_colorPreview);
        _toolbar.Items.Add(new ToolStripLabel("Nét:"));
        _widthPicker.DropDownStyle = ComboBoxStyle.DropDownList;
        _widthPicker.AutoSize = false;
        _widthPicker.Width = 55;
        _widthPicker.Items.AddRange(["2", "4", "6", "10", "16", "24"]);
        // The default stroke width is 4, which matches the fallback in CurrentWidth.
        _widthPicker.SelectedItem = "4";
        _toolbar.Items.Add(_widthPicker);
        _toolbar.Items.Add(new ToolStripSeparator());
        var undo = IconButton("↶", "Hoàn tác (Ctrl+Z)"); undo.Click += (_, _) => Undo();
        var redo = IconButton("↷", "Làm lại (Ctrl+Y)"); redo.Click += (_, _) => Redo();
        _toolbar.Items.Add(undo); _toolbar.Items.Add(redo);
        _toolbar.Items.Add(new ToolStripSeparator());
        var rotateLeft = IconButton("↺", "Xoay trái 90°"); rotateLeft.Click += (_, _) => TransformImage(RotateFlipType.Rotate270FlipNone);
        var rotateRight = IconButton("↻", "Xoay phải 90°"); rotateRight.Click += (_, _) => TransformImage(RotateFlipType.Rotate90FlipNone);
        var flipH = IconButton("↔", "Lật ngang"); flipH.Click += (_, _) => TransformImage(RotateFlipType.RotateNoneFlipX);
        var gray = IconButton("◐", "Ảnh đen trắng"); gray.Click += (_, _) => ApplyGrayscale();
        _toolbar.Items.Add(rotateLeft); _toolbar.Items.Add(rotateRight); _toolbar.Items.Add(flipH); _toolbar.Items.Add(gray);
        _toolbar.Items.Add(new ToolStripSeparator());
        _toolbar.Items.Add(new ToolStripLabel("Thu phóng:"));
        _zoomPicker.DropDownStyle = ComboBoxStyle.DropDownList;
        _zoomPicker.AutoSize = false;
        _zoomPicker.Width = 70;
        _zoomPicker.Items.AddRange(["25%", "50%", "75%", "100%", "125%", "150%", "200%"]);
        _zoomPicker.SelectedItem = "100%";
        // Any selection change re-reads the percentage text. FitImageToWindow's own selection
        // therefore also passes through here and rounds _zoom to whole percent.
        _zoomPicker.SelectedIndexChanged += (_, _) =>
        {
            if (_zoomPicker.SelectedItem is string value)
            {
                // The overlay is positioned in canvas pixels at the old zoom, so it is burned into
                // the image before the scale changes.
                CommitActiveTextOverlay();
                // Turns the label into a factor, for example "150%" becomes 150 / 100 = 1.5.
                _zoom = int.Parse(value.TrimEnd('%')) / 100f;
                UpdateCanvasSize();
            }
        };
        _toolbar.Items.Add(_zoomPicker);
        var copy = IconButton("⧉", "Sao chép vào clipboard"); copy.Alignment = ToolStripItemAlignment.Right; copy.Click += (_, _) => CopyToClipboard();
        var cancel = IconButton("✕", "Hủy"); cancel.Alignment = ToolStripItemAlignment.Right; cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        var done = IconButton("✓", "Lưu và sao chép"); done.Alignment = ToolStripItemAlignment.Right;
        done.Font = new Font(done.Font, FontStyle.Bold);
        done.Click += (_, _) => SaveAndClose();
        _toolbar.Items.Add(done); _toolbar.Items.Add(cancel); _toolbar.Items.Add(copy);
        // Starts in Rectangle mode, which also colours that button as the active one.
        SelectTool(EditorTool.Rectangle);
    }

    private static ToolStripButton IconButton(string icon, string tooltip) => new(icon)
    {
        DisplayStyle = ToolStripItemDisplayStyle.Text,
        ToolTipText = tooltip,
        AutoToolTip = false,
        Font = new Font("Segoe UI Symbol", 10, FontStyle.Bold),
        AutoSize = false,
        Size = new Size(30, 30)
    };

    /// <summary>
    /// Creates a checkable tool button. The optional beforeSelect callback runs on every click,
    /// before the tool is switched.
    /// </summary>
    private void AddTool(string icon, string tooltip, EditorTool tool, Action? beforeSelect = null)
    {
        var button = IconButton(icon, tooltip);
        button.CheckOnClick = true;
        button.Click += (_, _) =>
        {
            beforeSelect?.Invoke();
            // If an insert-image click ends with no image loaded (the file dialog was cancelled
            // with nothing chosen earlier), the current tool stays active.
            if (tool != EditorTool.InsertImage || _insertImage is not null)
                SelectTool(tool);
        };
        _toolButtons[tool] = button;
        _toolbar.Items.Add(button);
    }

    /// <summary>
    /// Switches the active tool and repaints every tool button so exactly the selected one is
    /// highlighted. Leaving the Text tool first commits any open text overlay.
    /// </summary>
    private void SelectTool(EditorTool tool)
    {
        if (_tool == EditorTool.Text && tool != EditorTool.Text)
            CommitActiveTextOverlay();
        _tool = tool;
        foreach (var (key, button) in _toolButtons.Select(pair => (pair.Key, pair.Value)))
        {
            button.Checked = key == tool;
            button.BackColor = key == tool ? Color.FromArgb(215, 255, 63) : Color.Transparent;
            button.ForeColor = Color.FromArgb(19, 21, 19);
        }
        // The I-beam cursor marks the Text tool. Every other tool uses the crosshair.
        _canvas.Cursor = tool == EditorTool.Text ? Cursors.IBeam : Cursors.Cross;
    }

    private void ChooseColor()
    {
        using var dialog = new ColorDialog { Color = _color, FullOpen = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _color = dialog.Color;
        _colorPreview.ForeColor = _color;
    }

    private void SelectInsertImage()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Chọn ảnh để chèn",
            Filter = "Tệp ảnh|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|Tất cả tệp|*.*"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Copies the decoded file into a new Bitmap and disposes the loaded image at once. This
        // frees the file instead of keeping it open while the editor runs.
        using var selected = Image.FromFile(dialog.FileName);
        _insertImage?.Dispose();
        _insertImage = new Bitmap(selected);
    }

    /// <summary>
    /// Text and Callout act on a single click. Every other tool starts a drag, with the pointer
    /// captured so that moves and the release are still received outside the canvas.
    /// </summary>
    private void Canvas_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        var point = ToImagePoint(e.Location);
        if (_tool == EditorTool.Text)
        {
            AddText(point);
            return;
        }

        if (_tool == EditorTool.Callout)
        {
            AddCallout(point);
            return;
        }

        _start = _current = _last = point;
        _dragging = true;
        _canvas.Capture = true;
        // Freehand strokes are drawn straight into the image while the mouse moves. The snapshot
        // is therefore taken once at press, and a whole stroke undoes as one step.
        if (_tool is EditorTool.Pen or EditorTool.Highlighter) PushUndo();
    }

    private void Canvas_MouseMove(object? sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        _current = ToImagePoint(e.Location);
        // Freehand tools draw a segment from the previous point on each move. Shape tools only
        // update _current for the preview painted by Canvas_Paint.
        if (_tool is EditorTool.Pen or EditorTool.Highlighter)
        {
            DrawFreehand(_last, _current);
            _last = _current;
        }
        _canvas.Invalidate();
    }

    private void Canvas_MouseUp(object? sender, MouseEventArgs e)
    {
        if (!_dragging || e.Button != MouseButtons.Left) return;
        _current = ToImagePoint(e.Location);
        _dragging = false;
        _canvas.Capture = false;
        if (_tool is not EditorTool.Pen and not EditorTool.Highlighter)
        {
            var region = Normalize(_start, _current);
            // Lines and arrows must move more than 2 px in total (|dx| + |dy|). Boxed tools need a
            // region at least 2×2 px. For example, a 1×40 drag is ignored for a rectangle but
            // accepted for a line.
            var valid = _tool is EditorTool.Line or EditorTool.Arrow ? Math.Abs(_current.X - _start.X) + Math.Abs(_current.Y - _start.Y) > 2 : region.Width > 1 && region.Height > 1;
            // The snapshot is pushed only for a valid shape, so clicks that are dropped leave undo
            // history unchanged.
            if (valid) { PushUndo(); CommitTool(region); }
        }
        _canvas.Invalidate();
    }

    private void DrawFreehand(Point from, Point to)
    {
        using var graphics = Graphics.FromImage(_image);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Highlighter uses the chosen colour at alpha 80 and four times the width. With width 4 it
        // draws a translucent 16 px stroke.
        var color = _tool == EditorTool.Highlighter ? Color.FromArgb(80, _color) : _color;
        var width = CurrentWidth * (_tool == EditorTool.Highlighter ? 4 : 1);
        using var pen = new Pen(color, width) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        graphics.DrawLine(pen, from, to);
        // Refresh repaints synchronously, so the stroke shows up during the drag rather than after
        // later messages.
        _canvas.Refresh();
    }

    /// <summary>
    /// Applies the finished drag to the image. Crop, Pixelate and Blur handle their own region. The
    /// other tools stroke the shape with the current pen, or stretch the insert image over the
    /// region.
    /// </summary>
    private void CommitTool(Rectangle region)
    {
        if (_tool == EditorTool.Crop) { Crop(region); return; }
        if (_tool == EditorTool.Pixelate) { Pixelate(region); return; }
        if (_tool == EditorTool.Blur) { Blur(region); return; }
        using var graphics = Graphics.FromImage(_image);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = CreatePen();
        switch (_tool)
        {
            case EditorTool.Line:
                graphics.DrawLine(pen, _start, _current);
                break;
            case EditorTool.Arrow:
                // The arrowhead scales with stroke width but has a minimum size. Width 4 gives 7.2
                // × 9.6, and width 2 is raised to the minimums 4 × 5.
                using (var cap = new AdjustableArrowCap(Math.Max(4, CurrentWidth * 1.8f), Math.Max(5, CurrentWidth * 2.4f)))
                { pen.CustomEndCap = cap; graphics.DrawLine(pen, _start, _current); }
                break;
            case EditorTool.Rectangle: graphics.DrawRectangle(pen, region); break;
            case EditorTool.Ellipse: graphics.DrawEllipse(pen, region); break;
            case EditorTool.InsertImage: if (_insertImage is not null) graphics.DrawImage(_insertImage, region); break;
        }
    }

    /// <summary>
    /// Opens an inline text editor at the clicked image point. While one is open, further clicks
    /// only refocus it.
    /// </summary>
    private void AddText(Point location)
    {
        if (_textOverlay is not null)
        {
            _textOverlay.FocusEditor();
            return;
        }

        var overlay = new TextOverlayControl(_color, _zoom);
        var canvasLocation = ToCanvasPoint(location);
        // Converts the click back to canvas pixels and clamps it so the overlay stays fully inside
        // the canvas where possible. On a canvas narrower than the overlay, it pins to 0.
        overlay.Location = new Point(
            Math.Min(Math.Max(canvasLocation.X, 0), Math.Max(0, _canvas.ClientSize.Width - overlay.Width)),
            Math.Min(Math.Max(canvasLocation.Y, 0), Math.Max(0, _canvas.ClientSize.Height - overlay.Height)));
        overlay.ApplyRequested = CommitTextOverlay;
        overlay.CancelRequested = CancelTextOverlay;
        _textOverlay = overlay;
        _canvas.Controls.Add(overlay);
        overlay.BringToFront();
        overlay.FocusEditor();
    }

    /// <summary>
    /// Burns the overlay's text into the image, then removes and disposes the overlay. The
    /// reference check ignores callbacks from an overlay that is no longer the active one.
    /// </summary>
    private void CommitTextOverlay(TextOverlayControl overlay)
    {
        if (!ReferenceEquals(_textOverlay, overlay)) return;
        var text = overlay.EnteredText;
        if (!string.IsNullOrWhiteSpace(text))
        {
            var area = overlay.TextAreaBounds;
            // The text area's origin is offset inside the overlay, so it is added to the overlay
            // position before converting to image pixels.
            var areaLocation = new Point(overlay.Left + area.Left, overlay.Top + area.Top);
            var imageLocation = ToImagePoint(areaLocation);
            // Scales the on-screen box back to image size. For example, a 200 px wide area at zoom
            // 0.5 becomes 400 image pixels, with a minimum of 1.
            var imageWidth = Math.Max(1, (int)(area.Width / _zoom));
            var imageHeight = Math.Max(1, (int)(area.Height / _zoom));
            // The snapshot is taken only for non-blank text. Empty overlays close without adding
            // an undo step.
            PushUndo();
            using var graphics = Graphics.FromImage(_image);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using var font = new Font(overlay.SelectedFontFamily, overlay.SelectedFontSize, overlay.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
            using var brush = new SolidBrush(overlay.TextColor);
            // Text that does not fit the box is cut at a word boundary and given an ellipsis.
            using var format = new StringFormat { Trimming = StringTrimming.EllipsisWord };
            graphics.DrawString(text, font, brush, new Rectangle(imageLocation.X, imageLocation.Y, imageWidth, imageHeight), format);
        }

        _canvas.Controls.Remove(overlay);
        overlay.Dispose();
        _textOverlay = null;
        _canvas.Invalidate();
    }

    /// <summary>
    /// Discards the overlay without drawing anything or touching undo history.
    /// </summary>
    private void CancelTextOverlay(TextOverlayControl overlay)
    {
        if (!ReferenceEquals(_textOverlay, overlay)) return;
        _canvas.Controls.Remove(overlay);
        overlay.Dispose();
        _textOverlay = null;
        _canvas.Invalidate();
    }

    private void CommitActiveTextOverlay()
    {
        if (_textOverlay is not null)
            CommitTextOverlay(_textOverlay);
    }

    /// <summary>
    /// Prompts for text in a modal dialog and draws it at the given image point. A black shadow at
    /// alpha 110, offset 1 px down and right, is drawn under the text in the current colour.
    /// </summary>
    private void AddLegacyText(Point location)
    {
        using var dialog = new TextInputDialog(_color);
        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.EnteredText)) return;
        PushUndo();
        using var graphics = Graphics.FromImage(_image);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using var font = new Font("Segoe UI", dialog.FontSize, dialog.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        using var shadow = new SolidBrush(Color.FromArgb(110, Color.Black));
        using var brush = new SolidBrush(_color);
        graphics.DrawString(dialog.EnteredText, font, shadow, location.X + 1, location.Y + 1);
        graphics.DrawString(dialog.EnteredText, font, brush, location);
        _canvas.Invalidate();
    }

    /// <summary>
    /// Stamps a numbered circle centred on the click. The diameter is max(26, width × 7), so width
    /// 4 gives a 28 px badge with a 13.44 px bold number, and the white border is max(2, width / 2)
    /// wide.
    /// </summary>
    private void AddCallout(Point location)
    {
        PushUndo();
        using var graphics = Graphics.FromImage(_image);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var size = Math.Max(26, CurrentWidth * 7);
        var bounds = new Rectangle(location.X - size / 2, location.Y - size / 2, size, size);
        using var fill = new SolidBrush(_color);
        using var border = new Pen(Color.White, Math.Max(2, CurrentWidth / 2f));
        graphics.FillEllipse(fill, bounds);
        graphics.DrawEllipse(border, bounds);
        using var font = new Font("Segoe UI", size * .48f, FontStyle.Bold, GraphicsUnit.Pixel);
        var text = (_calloutNumber++).ToString();
        var measured = graphics.MeasureString(text, font);
        using var textBrush = new SolidBrush(Color.White);
        // Centres the measured number in the circle and nudges it up by 1 px.
        graphics.DrawString(text, font, textBrush, bounds.X + (bounds.Width - measured.Width) / 2, bounds.Y + (bounds.Height - measured.Height) / 2 - 1);
        _canvas.Invalidate();
    }

    private void Crop(Rectangle region)
    {
        // Limits the region to the image. Crops whose clipped region is under 2 px in either
        // dimension leave the image unchanged.
        region.Intersect(new Rectangle(Point.Empty, _image.Size));
        if (region.Width < 2 || region.Height < 2) return;
        // A new 32-bit ARGB bitmap the size of the region receives the cut-out pixels and then
        // replaces the working image.
        var replacement = new Bitmap(region.Width, region.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(replacement))
            graphics.DrawImage(_image, new Rectangle(Point.Empty, replacement.Size), region, GraphicsUnit.Pixel);
        ReplaceImage(replacement);
    }

    /// <summary>
    /// Pixelates by shrinking the region and stretching it back with nearest-neighbour sampling.
    /// Block size is a quarter of... rather, max(4, shorter side / 18): a 360×180 region gets 10 px
    /// blocks through a 36×18 thumbnail.
    /// </summary>
    private void Pixelate(Rectangle region)
    {
        region.Intersect(new Rectangle(Point.Empty, _image.Size));
        if (region.Width < 2 || region.Height < 2) return;
        var block = Math.Max(4, Math.Min(region.Width, region.Height) / 18);
        var small = new Size(Math.Max(1, region.Width / block), Math.Max(1, region.Height / block));
        using var tiny = new Bitmap(small.Width, small.Height);
        using (var downscale = Graphics.FromImage(tiny))
        {
            downscale.InterpolationMode = InterpolationMode.Low;
            downscale.DrawImage(_image, new Rectangle(Point.Empty, small), region, GraphicsUnit.Pixel);
        }
        using var upscale = Graphics.FromImage(_image);
        upscale.InterpolationMode = InterpolationMode.NearestNeighbor;
        // Half-pixel offset aligns the enlarged blocks with the region edges, so none is shifted
        // by half a block.
        upscale.PixelOffsetMode = PixelOffsetMode.Half;
        upscale.DrawImage(tiny, region);
    }

    /// <summary>
    /// Softly blurs by shrinking the region with bicubic filtering and enlarging it again. The
    /// factor is the stroke width plus 5, kept within 5–18, so width 4 shrinks a 90×45 region to
    /// 10×5.
    /// </summary>
    private void Blur(Rectangle region)
    {
        region.Intersect(new Rectangle(Point.Empty, _image.Size));
        if (region.Width < 3 || region.Height < 3) return;
        var factor = Math.Max(5, Math.Min(18, CurrentWidth + 5));
        var small = new Size(Math.Max(1, region.Width / factor), Math.Max(1, region.Height / factor));
        using var tiny = new Bitmap(small.Width, small.Height);
        using (var downscale = Graphics.FromImage(tiny))
        {
            downscale.InterpolationMode = InterpolationMode.HighQualityBicubic;
            downscale.DrawImage(_image, new Rectangle(Point.Empty, small), region, GraphicsUnit.Pixel);
        }
        using var upscale = Graphics.FromImage(_image);
        upscale.InterpolationMode = InterpolationMode.HighQualityBicubic;
        upscale.DrawImage(tiny, region);
    }

    /// <summary>
    /// Draws the live drag preview for shape, crop and effect tools, scaled to canvas pixels.
    /// Freehand tools skip it because they draw into the image directly.
    /// </summary>
    private void Canvas_Paint(object? sender, PaintEventArgs e)
    {
        if (!_dragging || _tool is EditorTool.Pen or EditorTool.Highlighter) return;
        var displayStart = ToCanvasPoint(_start);
        var displayCurrent = ToCanvasPoint(_current);
        var displayRegion = Normalize(displayStart, displayCurrent);
        // Crop previews in white, and crop, pixelate and blur use dashed outlines. Stroke width is
        // scaled by zoom but is never under 1 px.
        using var preview = new Pen(_tool == EditorTool.Crop ? Color.White : _color, Math.Max(1, CurrentWidth * _zoom))
        {
            DashStyle = _tool is EditorTool.Crop or EditorTool.Pixelate or EditorTool.Blur ? DashStyle.Dash : DashStyle.Solid
        };
        switch (_tool)
        {
            case EditorTool.Line:
                e.Graphics.DrawLine(preview, displayStart, displayCurrent);
                break;
            case EditorTool.Arrow:
                // The preview arrowhead has a fixed size. The committed arrow sizes its head from
                // the stroke width instead.
                using (var cap = new AdjustableArrowCap(6, 8))
                { preview.CustomEndCap = cap; e.Graphics.DrawLine(preview, displayStart, displayCurrent); }
                break;
            case EditorTool.Rectangle:
            case EditorTool.Crop:
            case EditorTool.Pixelate:
            case EditorTool.Blur:
                e.Graphics.DrawRectangle(preview, displayRegion);
                break;
            case EditorTool.Ellipse:
                e.Graphics.DrawEllipse(preview, displayRegion);
                break;
            case EditorTool.InsertImage:
                if (_insertImage is not null)
                {
                    e.Graphics.DrawImage(_insertImage, displayRegion);
                    e.Graphics.DrawRectangle(Pens.White, displayRegion);
                }
                break;
        }
    }

    private Pen CreatePen() => new(_color, CurrentWidth) { StartCap = LineCap.Round, EndCap = LineCap.Round };
    /// <summary>
    /// Reads the chosen stroke width and falls back to 4 when nothing parsable is selected.
    /// </summary>
    private int CurrentWidth => int.TryParse(_widthPicker.SelectedItem?.ToString(), out var value) ? value : 4;

    /// <summary>
    /// Maps a canvas point to image pixels, truncating and clamping to the last row and column. For
    /// example, at zoom 0.5, point (300, 100) becomes (600, 200), and a drag past the edge of a 500
    /// px wide image is held at x = 499.
    /// </summary>
    private Point ToImagePoint(Point point) => new(
        Math.Min(Math.Max((int)(point.X / _zoom), 0), _image.Width - 1),
        Math.Min(Math.Max((int)(point.Y / _zoom), 0), _image.Height - 1));

    private Point ToCanvasPoint(Point point) => new((int)(point.X * _zoom), (int)(point.Y * _zoom));

    /// <summary>
    /// Builds a rectangle from two corners in any order, so drags in every direction give a
    /// positive size.
    /// </summary>
    private static Rectangle Normalize(Point a, Point b) => Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

    private void PushUndo()
    {
        // Stores a full copy of the current image. Stack.ToArray lists items newest first.
        _undo.Push(new Bitmap(_image));
        while (_undo.Count > 30)
        {
            var items = _undo.ToArray();
            _undo.Clear();
            // Rebuilds the stack from the 30 newest snapshots, pushed oldest first so the newest
            // ends on top. Older snapshots are disposed.
            for (var i = 29; i >= 0; i--) _undo.Push(items[i]);
            for (var i = 30; i < items.Length; i++) items[i].Dispose();
        }
        // A new edit invalidates the redo history, so those bitmaps are disposed.
        ClearStack(_redo);
    }

    private void Undo()
    {
        if (_undo.Count == 0) return;
        _redo.Push(new Bitmap(_image));
        // The current image is copied to redo, and the popped snapshot becomes the working bitmap
        // without another copy. ReplaceImage disposes the old one.
        ReplaceImage(_undo.Pop());
    }

    private void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Push(new Bitmap(_image));
        ReplaceImage(_redo.Pop());
    }

    private void TransformImage(RotateFlipType transform)
    {
        PushUndo();
        // Rotates a clone, so the disposal in ReplaceImage removes only the previous bitmap.
        var replacement = (Bitmap)_image.Clone();
        replacement.RotateFlip(transform);
        ReplaceImage(replacement);
    }

    private void ApplyGrayscale()
    {
        PushUndo();
        var replacement = new Bitmap(_image.Width, _image.Height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(replacement);
        using var attributes = new ImageAttributes();
        // Each output colour channel becomes 0.299·R + 0.587·G + 0.114·B of the source. Alpha is
        // passed through unchanged.
        attributes.SetColorMatrix(new ColorMatrix(new float[][]
        {
            [.299f, .299f, .299f, 0, 0], [.587f, .587f, .587f, 0, 0],
            [.114f, .114f, .114f, 0, 0], [0, 0, 0, 1, 0], [0, 0, 0, 0, 1]
        }));
        graphics.DrawImage(_image, new Rectangle(0, 0, replacement.Width, replacement.Height), 0, 0, _image.Width, _image.Height, GraphicsUnit.Pixel, attributes);
        ReplaceImage(replacement);
    }

    /// <summary>
    /// Takes ownership of the replacement. The PictureBox is detached before the old bitmap is
    /// disposed, so it never paints a disposed image. The canvas is then resized for the new
    /// dimensions.
    /// </summary>
    private void ReplaceImage(Bitmap replacement)
    {
        _canvas.Image = null;
        _image.Dispose();
        _image = replacement;
        _canvas.Image = _image;
        UpdateCanvasSize();
        _canvas.Invalidate();
    }

    /// <summary>
    /// Sizes the canvas to the image times the zoom factor, at least 1×1. StretchImage does the
    /// actual scaling.
    /// </summary>
    private void UpdateCanvasSize()
        => _canvas.Size = new Size(Math.Max(1, (int)(_image.Width * _zoom)), Math.Max(1, (int)(_image.Height * _zoom)));

    private void FitImageToWindow()
    {
        var availableWidth = Math.Max(1, _viewport.ClientSize.Width - 48);
        var availableHeight = Math.Max(1, _viewport.ClientSize.Height - 48);
        // Shrinks large images to fit but never enlarges small ones. For example, a 1920×1080
        // image in a 800×600 viewport uses 752×552, and min(0.392, 0.511) gives about 39%.
        var fit = Math.Min(1f, Math.Min(availableWidth / (float)_image.Width, availableHeight / (float)_image.Height));
        _zoom = Math.Max(.1f, fit);
        var item = $"{(int)Math.Round(_zoom * 100)}%";
        // Fit levels missing from the preset list, such as "39%", are added so the picker can show
        // them.
        if (!_zoomPicker.Items.Contains(item))
            _zoomPicker.Items.Add(item);
        _zoomPicker.SelectedItem = item;
        UpdateCanvasSize();
    }

    private void SaveAndClose()
    {
        // Any open text is drawn into the image first so it is included in the result.
        CommitActiveTextOverlay();
        ResultImage = new Bitmap(_image);
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Editor_KeyDown(object? sender, KeyEventArgs e)
    {
        // Undo and redo are checked first. Suppressing the key press keeps the keystroke from
        // reaching the focused control.
        if (e.Control && e.KeyCode == Keys.Z) { Undo(); e.SuppressKeyPress = true; return; }
        if (e.Control && e.KeyCode == Keys.Y) { Redo(); e.SuppressKeyPress = true; return; }
        // Ctrl+C or Windows+C saves and closes, except when a text box or editable combo box has
        // focus, so copying typed text still works.
        if ((e.Control || IsWindowsKeyDown()) && e.KeyCode == Keys.C && !IsTextInputFocused())
        {
            SaveAndClose();
            e.SuppressKeyPress = true;
            return;
        }
        if (e.Control && e.KeyCode == Keys.S) { SaveAndClose(); e.SuppressKeyPress = true; return; }
        // Escape first closes an open text overlay. Only a second Escape cancels the whole editor.
        if (e.KeyCode == Keys.Escape && _textOverlay is not null)
        {
            CancelTextOverlay(_textOverlay);
            e.SuppressKeyPress = true;
            return;
        }
        if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
    }

    private bool IsTextInputFocused()
    {
        var focused = FindFocusedControl(this);
        return focused is TextBoxBase || (focused is ComboBox combo && combo.DropDownStyle != ComboBoxStyle.DropDownList);
    }

    /// <summary>
    /// Walks down through children that contain focus and returns the deepest one. It returns null
    /// when focus is outside this form.
    /// </summary>
    private static Control? FindFocusedControl(Control parent)
    {
        if (!parent.ContainsFocus)
            return null;
        foreach (Control child in parent.Controls)
        {
            if (child.ContainsFocus)
                return FindFocusedControl(child) ?? child;
        }

        return parent;
    }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    /// <summary>
    /// The high bit (0x8000) of GetAsyncKeyState is set while the key is physically down. The
    /// Windows keys appear in no KeyEventArgs modifier flag, so this asks the OS directly.
    /// </summary>
    private static bool IsWindowsKeyDown()
        => (GetAsyncKeyState((int)Keys.LWin) & 0x8000) != 0 || (GetAsyncKeyState((int)Keys.RWin) & 0x8000) != 0;

    /// <summary>
    /// Disposes every bitmap in the stack before emptying it, since the stacks own their snapshots.
    /// </summary>
    private static void ClearStack(Stack<Bitmap> stack)
    {
        foreach (var item in stack) item.Dispose();
        stack.Clear();
    }

    private void CopyToClipboard()
    {
        var bitmap = new Bitmap(_image);
        // Clipboard.SetImage throws ExternalException when the clipboard cannot be opened. The
        // call is retried up to 8 times with 100 ms pauses, about 0.8 s in total, before a warning
        // is shown.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            try
            {
                Clipboard.SetImage(bitmap);
                return;
            }
            catch (ExternalException)
            {
                Thread.Sleep(100);
            }
        }
        MessageBox.Show(this, "Không thể sao chép ảnh vào clipboard.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detaches the image from the PictureBox before disposing it, then frees the insert
            // image, any open overlay and every undo and redo snapshot.
            _canvas.Image = null;
            _image.Dispose();
            _insertImage?.Dispose();
            _textOverlay?.Dispose();
            ClearStack(_undo);
            ClearStack(_redo);
        }
        base.Dispose(disposing);
    }
}
