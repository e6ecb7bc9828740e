/*
 * End-to-end tests of the screenshot program. Its Main runs on an STA thread with an image path or
 * the updater's start argument, the editor is driven through its toolbar, and the PNG files
 * written to a temporary pictures folder are checked. Other tests run the record command and the
 * AVI writer, then walk the resulting RIFF structure by hand to check sizes, offsets and frame
 * counts.
 */
using System.Drawing.Imaging;
using System.Text;
using PrintScreen;
using static Helpers;

public class ProgramTests
{
    static readonly Type Program = typeof(ImageEditorForm).Assembly.GetType("PrintScreen.Program")!;

    static string[] RunEditor(string argument, string button, Action<ImageEditorForm> check)
    {
        var pictures = Path.Combine(TempDir(), "Pictures");
        // Points the pictures folder at a fresh temp path, so the files read back at the end can
        // only come from this run.
        Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", pictures);
        var main = StartSta(() => RunMain(Program, argument));
        var editor = OpenForm<ImageEditorForm>();
        // The check and the click run on the editor's UI thread, because its controls may only be
        // touched there. The toolbar button is chosen by its tooltip text.
        On(editor, new Action(() =>
        {
            check(editor);
            Get<ToolStrip>(editor, "_toolbar").Items.Cast<ToolStripItem>().First(item => item.ToolTipText == button).PerformClick();
        }));
        // Succeeds only if the click ended the editor and Main returned within 30 seconds.
        Assert.True(main.Join(30000));
        // If nothing was saved the folder may never have been created, and that counts as no
        // files.
        return Directory.Exists(pictures) ? Directory.GetFiles(pictures, "*.png") : [];
    }

    [Fact]
    public void An_image_file_argument_opens_in_the_editor_and_save_writes_a_png_to_pictures()
    {
        var file = Path.Combine(TempDir(), "shot.png");
        using (var image = new Bitmap(300, 200)) image.Save(file, ImageFormat.Png);
        var saved = RunEditor(file, "Lưu và sao chép", editor => Assert.Equal(new Size(300, 200), Get<Bitmap>(editor, "_image").Size));
        using var result = new Bitmap(Assert.Single(saved));
        Assert.Equal(new Size(300, 200), result.Size);
        Assert.StartsWith("PrintScreen_", Path.GetFileName(saved[0]));
    }

    [Fact]
    public void The_updater_start_captures_the_screen_and_cancel_writes_nothing()
    {
        // With the updater's argument instead of a file, the editor's image must be the size of
        // the screen under the cursor.
        var saved = RunEditor("FromUpdate", "Hủy", editor => Assert.Equal(Screen.FromPoint(Cursor.Position).Bounds.Size, Get<Bitmap>(editor, "_image").Size));
        Assert.Empty(saved);
    }

    static uint At(byte[] avi, int offset) => BitConverter.ToUInt32(avi, offset);
    /// <summary>
    /// ASCII decoding gives one char per byte, so the index found is also the byte offset of the
    /// first occurrence.
    /// </summary>
    static int Find(byte[] avi, string fourCc) => Encoding.ASCII.GetString(avi).IndexOf(fourCc, StringComparison.Ordinal);

    /// <summary>Checks the RIFF, header and index sizes of an AVI and returns its frames' data.</summary>
    static List<byte[]> ReadAvi(byte[] avi)
    {
        // A RIFF size leaves out its own 8-byte header, so it must equal the file length minus 8.
        Assert.Equal(("RIFF", "AVI ", (uint)avi.Length - 8), (Encoding.ASCII.GetString(avi, 0, 4), Encoding.ASCII.GetString(avi, 8, 4), At(avi, 4)));
        var hdrl = Find(avi, "hdrl");
        var movi = Find(avi, "movi");
        // The hdrl LIST size sits 4 bytes before its type and runs from the type to the movi LIST
        // header, which starts 8 bytes before the movi type, hence movi - 8 - hdrl.
        Assert.Equal((uint)(movi - 8 - hdrl), At(avi, hdrl - 4));
        // The movi size is counted from the movi type, so adding it to that offset lands on the
        // idx1 chunk that follows.
        var idx1 = movi + (int)At(avi, movi - 4);
        Assert.Equal("idx1", Encoding.ASCII.GetString(avi, idx1, 4));
        var frames = new List<byte[]>();
        // Each idx1 entry is 16 bytes: chunk id, flags, offset and size. The offset counts from
        // the movi type, which is why the chunk is found at movi plus that offset.
        for (var entry = idx1 + 8; entry < idx1 + 8 + At(avi, idx1 + 4); entry += 16)
        {
            var chunk = movi + (int)At(avi, entry + 8);
            Assert.Equal("00dc", Encoding.ASCII.GetString(avi, chunk, 4));
            // The index's size must match the chunk's own size field. The data is then read from
            // after the 8-byte chunk header, so any pad byte is left out.
            Assert.Equal(At(avi, entry + 12), At(avi, chunk + 4));
            frames.Add(avi.Skip(chunk + 8).Take((int)At(avi, chunk + 4)).ToArray());
        }
        // Offset 24 in avih holds the total frame count, and offset 40 in strh holds the stream
        // length; both must equal the number of indexed frames.
        Assert.Equal((uint)frames.Count, At(avi, Find(avi, "avih") + 24));
        Assert.Equal((uint)frames.Count, At(avi, Find(avi, "strh") + 40));
        return frames;
    }

    [Fact]
    public void Record_writes_an_mjpeg_avi_with_the_frames_asked_for()
    {
        var file = Path.Combine(TempDir(), "screen.avi");
        RunMain(Program, "record", file, "1");
        var avi = File.ReadAllBytes(file);
        // The four bytes after the vids stream type are the codec handler.
        Assert.Equal("MJPG", Encoding.ASCII.GetString(avi, Find(avi, "vids") + 4, 4));
        var frames = ReadAvi(avi);
        Assert.Equal(10, frames.Count);
        // Every frame must begin with the JPEG start-of-image marker FF D8.
        Assert.All(frames, frame => Assert.Equal(new byte[] { 0xFF, 0xD8 }, frame.Take(2)));
    }

    [Fact]
    public void Odd_frames_are_padded_and_the_index_still_points_at_each_chunk()
    {
        var file = Path.Combine(TempDir(), "frames.avi");
        using (var writer = new MjpegAviWriter(file, 64, 48, 5))
        {
            // The 3-byte frame has an odd length, so the writer must pad it. The second frame's
            // index offset then shows whether the padding was counted.
            writer.AddJpegFrame(new byte[] { 1, 2, 3 });
            writer.AddJpegFrame(new byte[] { 4, 5, 6, 7 });
            writer.Complete();
            // Once Complete has run, the writer refuses further frames.
            Assert.Throws<InvalidOperationException>(() => writer.AddJpegFrame(new byte[] { 8 }));
        }
        Assert.Equal(new[] { new byte[] { 1, 2, 3 }, new byte[] { 4, 5, 6, 7 } }, ReadAvi(File.ReadAllBytes(file)));
    }
}
