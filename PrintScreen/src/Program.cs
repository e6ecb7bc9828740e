using System.Drawing.Imaging;

namespace PrintScreen;

internal static class Program
{
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif"];

    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        // The screen is chosen by where the cursor is at start-up.
        var screen = Screen.FromPoint(Cursor.Position);
        if (args.Length == 3 && args[0] == "record")
        {
            Record(args[1], int.Parse(args[2]), screen.Bounds);
            return;
        }

        // A first argument is used only when it names an existing file; otherwise the selection in
        // Explorer is tried.
        var path = args.Length > 0 && File.Exists(args[0]) ? args[0] : ExplorerSelection.GetSelectedPath();
        // The extension is lower-cased, so "SHOT.PNG" is recognised just as "shot.png" is.
        using var source = path is not null && ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant())
            ? new Bitmap(path)
            : Capture(screen.Bounds);
        using var editor = new ImageEditorForm(source, screen);
        if (editor.ShowDialog() != DialogResult.OK || editor.ResultImage is null) return;
        // CreateDirectory also returns an existing folder, so this only creates Pictures when it
        // is missing.
        var pictures = Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)).FullName;
        var file = Path.Combine(pictures, $"PrintScreen_{DateTime.Now:yyyyMMdd_HHmmss}.png");
        editor.ResultImage.Save(file, ImageFormat.Png);
        Clipboard.SetImage(editor.ResultImage);
    }

    private static Bitmap Capture(Rectangle bounds)
    {
        // The caller owns the returned bitmap and must dispose it.
        var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        return bitmap;
    }

    private static void Record(string file, int seconds, Rectangle bounds)
    {
        const int fps = 10;
        using var writer = new MjpegAviWriter(file, bounds.Width, bounds.Height, fps);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (var frame = 0; frame < seconds * fps; frame++)
        {
            using (var image = Capture(bounds))
                writer.AddFrame(image);
            // Frame n is due at (n+1)*100 ms. If frame 0 finishes at 130 ms there is no sleep; if
            // frame 1 then finishes at 160 ms the loop sleeps 40 ms. Frames that fall behind are
            // not skipped.
            var wait = (frame + 1) * 1000 / fps - clock.ElapsedMilliseconds;
            if (wait > 0) Thread.Sleep((int)wait);
        }
        writer.Complete();
    }
}
