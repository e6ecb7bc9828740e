/*
 * UI tests that open ImageEditorForm on generated bitmaps and drive it the way a user would. They
 * press toolbar items found by their tooltip, raise mouse and key handlers through Raise, and read
 * private fields through Get. They then check pixels in the private _image or in the saved
 * ResultImage. These pixel checks assume that canvas coordinates equal image coordinates for small
 * images.
 */
using PrintScreen;
using static Helpers;

public class EditorTests
{
    /// <summary>
    /// GetPixel returns unnamed colours, and Color equality also compares names, so pixel checks
    /// use this FromArgb value instead of Color.Red.
    /// </summary>
    static readonly Color Red = Color.FromArgb(255, 0, 0);

    static Bitmap Blank(int width = 200, int height = 150)
    {
        var bitmap = new Bitmap(width, height);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.White);
        return bitmap;
    }

    /// <summary>
    /// Show rather than ShowDialog keeps the test in control. DoEvents handles the pending messages
    /// so that handles and layout exist before any events are raised.
    /// </summary>
    static ImageEditorForm Open(Bitmap source)
    {
        var editor = new ImageEditorForm(source);
        editor.Show();
        Application.DoEvents();
        return editor;
    }

    static ToolStripItem Button(ImageEditorForm editor, string tooltip)
        => Get<ToolStrip>(editor, "_toolbar").Items.Cast<ToolStripItem>().First(item => item.ToolTipText == tooltip);

    static PictureBox Canvas(ImageEditorForm editor) => Get<PictureBox>(editor, "_canvas");
    static Bitmap Image(ImageEditorForm editor) => Get<Bitmap>(editor, "_image");

    /// <summary>
    /// One move between press and release means tools see only the two end points; a pen stroke
    /// becomes a straight segment.
    /// </summary>
    static void Drag(ImageEditorForm editor, int x1, int y1, int x2, int y2)
    {
        Raise(Canvas(editor), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x1, y1, 0));
        Raise(Canvas(editor), "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, x2, y2, 0));
        Raise(Canvas(editor), "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x2, y2, 0));
    }

    static void Key(ImageEditorForm editor, Keys keys) => Raise(editor, "OnKeyDown", new KeyEventArgs(keys));

    static Bitmap Save(ImageEditorForm editor)
    {
        // Saving must set DialogResult to OK before ResultImage is read.
        Button(editor, "Lưu và sao chép").PerformClick();
        Assert.Equal(DialogResult.OK, editor.DialogResult);
        return editor.ResultImage!;
    }

    [Theory]
    [InlineData("Bút", 70, 20, 70, 60)]
    [InlineData("Đánh dấu", 70, 20, 70, 60)]
    [InlineData("Đường thẳng", 70, 60, 100, 30)]
    [InlineData("Mũi tên", 70, 60, 100, 30)]
    [InlineData("Chữ nhật", 20, 60, 70, 60)]
    [InlineData("Elip", 70, 20, 22, 22)]
    public void Drawing_tools_draw_the_dragged_shape(string tool, int onX, int onY, int offX, int offY)
    {
        // Each row names one point the tool must paint and one it must leave white. A line from
        // (20,20) to (120,100) passes (70,60), and so does the left edge of a rectangle at y=60,
        // whose inside point (70,60) stays white, showing it is only outlined. An ellipse in that
        // box touches (70,20) but misses the corner (22,22).
        using var editor = Open(Blank());
        Button(editor, tool).PerformClick();
        // The pen and highlighter drag horizontally along y=20, so (70,20) is on their stroke and
        // (70,60) is not.
        Drag(editor, 20, 20, 120, tool is "Bút" or "Đánh dấu" ? 20 : 100);
        var result = Save(editor);
        Assert.False(IsBlank(result.GetPixel(onX, onY)));
        Assert.True(IsBlank(result.GetPixel(offX, offY)));
    }

    [Fact]
    public void Callouts_are_numbered_circles_and_width_picker_sets_their_size()
    {
        using var editor = Open(Blank());
        Button(editor, "Đánh số").PerformClick();
        Raise(Canvas(editor), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 40, 40, 0));
        Get<ToolStripComboBox>(editor, "_widthPicker").SelectedItem = "10";
        Raise(Canvas(editor), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 130, 90, 0));
        // Two callouts were placed, so the counter already holds the next number.
        Assert.Equal(3, Get<int>(editor, "_calloutNumber"));
        var result = Save(editor);
        // The first circle, at the default width, is red 9 px left of its centre but white at 20
        // px. The second, placed after width "10" was chosen, is still red 30 px out.
        Assert.Equal(Red, result.GetPixel(40 - 9, 40));
        Assert.True(IsBlank(result.GetPixel(40 - 20, 40)));
        Assert.Equal(Red, result.GetPixel(130 - 30, 90));
    }

    [Fact]
    public void Text_overlay_applies_with_its_font_and_colour_and_cancel_or_escape_drop_it()
    {
        using var editor = Open(Blank(400, 300));
        Button(editor, "Chữ").PerformClick();
        Raise(Canvas(editor), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
        var overlay = Canvas(editor).Controls.OfType<TextOverlayControl>().Single();
        // Flattens the overlay's direct children and their children, so both the editor box and
        // the pickers inside the options bar are found.
        var controls = overlay.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>().Prepend(c)).ToList();
        controls.OfType<TextBox>().Single().Text = "Hi";
        controls.OfType<ComboBox>().First().SelectedItem = "Arial";
        controls.OfType<ComboBox>().Last().SelectedItem = "48";
        controls.OfType<CheckBox>().Single().Checked = true;
        Assert.Equal(("Arial", 48f, true, Color.Red), (overlay.SelectedFontFamily, overlay.SelectedFontSize, overlay.Bold, overlay.TextColor));
        controls.OfType<System.Windows.Forms.Button>().First(b => b.Text == "✓").PerformClick();
        // Applying removes the overlay and paints the text into the image, so red pixels appear.
        Assert.Empty(Canvas(editor).Controls);
        var drawn = Enumerable.Range(0, 300).SelectMany(y => Enumerable.Range(0, 400).Select(x => Image(editor).GetPixel(x, y))).Where(c => !IsBlank(c)).ToList();
        Assert.Contains(Red, drawn);

        var before = new Bitmap(Image(editor));
        Raise(Canvas(editor), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
        overlay = Canvas(editor).Controls.OfType<TextOverlayControl>().Single();
        overlay.Controls.Cast<Control>().OfType<TextBox>().Single().Text = "dropped";
        // The cancel button lives inside the options bar, so only grandchildren are searched.
        overlay.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<System.Windows.Forms.Button>().First(b => b.Text == "✕").PerformClick();
        Assert.Empty(Canvas(editor).Controls);
        Raise(Canvas(editor), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
        Canvas(editor).Controls.OfType<TextOverlayControl>().Single().Controls.OfType<TextBox>().Single().Text = "dropped";
        // Escape with an overlay open drops only the overlay; the editor stays visible. This
        // differs from Escape on an empty canvas, which cancels the editor.
        Key(editor, Keys.Escape);
        Assert.Empty(Canvas(editor).Controls);
        Assert.True(editor.Visible);
        // An unchanged count of non-white pixels shows that neither dropped text was drawn.
        Assert.Equal(drawn.Count, Enumerable.Range(0, 300).Sum(y => Enumerable.Range(0, 400).Count(x => !IsBlank(Image(editor).GetPixel(x, y)))));
    }

    [Fact]
    public void Insert_image_crop_pixelate_and_blur_change_only_the_region()
    {
        var stripes = Blank();
        // Even columns are black and odd ones white, so any change that mixes neighbouring pixels
        // shows up.
        for (var x = 0; x < 200; x += 2)
            for (var y = 0; y < 150; y++) stripes.SetPixel(x, y, Color.Black);

        using (var editor = Open(stripes))
        {
            Button(editor, "Làm mờ pixel").PerformClick();
            Drag(editor, 0, 0, 100, 100);
            // Inside the pixelated square, neighbouring columns now share a colour; outside it at
            // (150,120) they still differ.
            Assert.Equal(Image(editor).GetPixel(20, 20), Image(editor).GetPixel(21, 20));
            Assert.NotEqual(Image(editor).GetPixel(150, 120), Image(editor).GetPixel(151, 120));
            Button(editor, "Làm mờ mềm").PerformClick();
            Drag(editor, 110, 0, 199, 100);
            var blurred = Image(editor).GetPixel(150, 50);
            // An R value between 40 and 215 means (150,50) became a mix of black and white.
            // (150,120) lies below the blurred box, so it stays pure black.
            Assert.InRange(blurred.R, 40, 215);
            Assert.Equal(Color.Black.ToArgb(), Image(editor).GetPixel(150, 120).ToArgb());

            using var blue = new Bitmap(10, 10);
            using (var graphics = Graphics.FromImage(blue)) graphics.Clear(Color.Blue);
            // A copy is stored because the original `blue` bitmap is disposed at the end of the
            // block.
            typeof(ImageEditorForm).GetField("_insertImage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(editor, new Bitmap(blue));
            Call(editor, "SelectTool", EditorTool.InsertImage);
            Drag(editor, 20, 110, 60, 140);
            Assert.Equal(Color.Blue.ToArgb(), Image(editor).GetPixel(40, 125).ToArgb());

            Button(editor, "Cắt").PerformClick();
            Drag(editor, 10, 10, 110, 60);
            // The crop from (10,10) to (110,60) leaves 100x50.
            Assert.Equal(new Size(100, 50), Save(editor).Size);
        }
    }

    [Fact]
    public void Undo_redo_transforms_and_zoom()
    {
        using var editor = Open(Blank());
        // With no tool chosen, dragging paints (20,60), a point on the left side of the dragged
        // box.
        Drag(editor, 20, 20, 120, 100);
        Assert.Equal(Red, Image(editor).GetPixel(20, 60));
        Key(editor, Keys.Control | Keys.Z);
        Assert.True(IsBlank(Image(editor).GetPixel(20, 60)));
        Key(editor, Keys.Control | Keys.Y);
        Assert.Equal(Red, Image(editor).GetPixel(20, 60));
        Button(editor, "Hoàn tác (Ctrl+Z)").PerformClick();
        Assert.True(IsBlank(Image(editor).GetPixel(20, 60)));
        Button(editor, "Làm lại (Ctrl+Y)").PerformClick();
        Assert.Equal(Red, Image(editor).GetPixel(20, 60));

        // SetPixel on _image is made directly, with no undo step, and marks one corner for the
        // transforms.
        Image(editor).SetPixel(0, 0, Color.Red);
        Button(editor, "Xoay trái 90°").PerformClick();
        // A left turn makes 200x150 into 150x200 and moves the top-left corner to the bottom-left,
        // (0,199).
        Assert.Equal((new Size(150, 200), Red), (Image(editor).Size, Image(editor).GetPixel(0, 199)));
        Button(editor, "Xoay phải 90°").PerformClick();
        Button(editor, "Xoay phải 90°").PerformClick();
        // Two right turns undo the left turn and add one right turn, so the mark lands top-right
        // at (149,0). The horizontal flip then brings it back to (0,0).
        Assert.Equal((new Size(150, 200), Red), (Image(editor).Size, Image(editor).GetPixel(149, 0)));
        Button(editor, "Lật ngang").PerformClick();
        Assert.Equal(Red, Image(editor).GetPixel(0, 0));
        Button(editor, "Ảnh đen trắng").PerformClick();
        var gray = Image(editor).GetPixel(0, 0);
        // Equal channels mean grey, and a value below 255 shows that the red mark became a grey
        // darker than white.
        Assert.True(gray.R == gray.G && gray.G == gray.B && gray.R < 255);

        Get<ToolStripComboBox>(editor, "_zoomPicker").SelectedItem = "200%";
        // 200% doubles the 150x200 image to a 300x400 canvas.
        Assert.Equal(new Size(300, 400), Canvas(editor).Size);

        using var large = Open(Blank(4000, 3000));
        var zoom = (string)Get<ToolStripComboBox>(large, "_zoomPicker").SelectedItem;
        // A 4000x3000 image opens below 30% zoom, with a canvas narrower than the window.
        Assert.True(int.Parse(zoom.TrimEnd('%')) < 30, zoom);
        Assert.True(Canvas(large).Width < large.ClientSize.Width);
    }

    [Fact]
    public void Copy_keeps_the_editor_open_save_keys_close_with_the_image_and_cancel_keeps_nothing()
    {
        using (var editor = Open(Blank()))
        {
            // The copy button puts the image on the clipboard without closing the editor.
            Button(editor, "Sao chép vào clipboard").PerformClick();
            Assert.True(editor.Visible);
            Assert.True(Clipboard.ContainsImage());
        }
        foreach (var keys in new[] { Keys.Control | Keys.S, Keys.Control | Keys.C })
        {
            using var editor = Open(Blank());
            Key(editor, keys);
            // Ctrl+S and Ctrl+C both close with OK and the full 200x150 image.
            Assert.Equal((DialogResult.OK, new Size(200, 150)), (editor.DialogResult, editor.ResultImage?.Size));
        }
        using (var editor = Open(Blank()))
        {
            Button(editor, "Hủy").PerformClick();
            // The cancel button and Escape on an empty canvas both close with Cancel and leave
            // ResultImage null.
            Assert.Equal((DialogResult.Cancel, null), (editor.DialogResult, editor.ResultImage));
        }
        using (var editor = Open(Blank()))
        {
            Key(editor, Keys.Escape);
            Assert.Equal((DialogResult.Cancel, null), (editor.DialogResult, editor.ResultImage));
        }
    }
}
