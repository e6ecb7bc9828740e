/*
 * Finds the file selected in the Explorer window that currently has focus. It compares the
 * foreground window handle with the windows listed by the Shell.Application COM object and reads
 * the first selected item of the matching window. It returns null when no window matches, nothing
 * is selected, the item is not an existing file, or any COM call throws.
 */
using System.Runtime.InteropServices;

namespace PrintScreen;

internal static class ExplorerSelection
{
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    public static string? GetSelectedPath()
    {
        var foreground = GetForegroundWindow();
        if (foreground == IntPtr.Zero) return null;

        object? shell = null;
        try
        {
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType is null) return null;
            shell = Activator.CreateInstance(shellType);
            dynamic application = shell!;
            dynamic windows = application.Windows();
            int windowCount = (int)windows.Count;
            for (var i = 0; i < windowCount; i++)
            {
                dynamic? item = windows.Item(i);
                if (item is null) continue;
                // The shell reports HWND as a number, so it is widened through long before being
                // compared with the native handle.
                var handle = new IntPtr((long)item.HWND);
                if (handle != foreground) continue;
                dynamic selected = item.Document.SelectedItems();
                if ((int)selected.Count < 1) return null;
                string path = (string)selected.Item(0).Path;
                // Folders fail File.Exists, so selecting a directory yields null.
                return File.Exists(path) ? path : null;
            }
        }
        catch
        {
            return null;
        }
        finally
        {
            // Only the top-level shell object is released here, even on the early returns inside
            // the loop.
            if (shell is not null && Marshal.IsComObject(shell))
                Marshal.FinalReleaseComObject(shell);
        }
        return null;
    }
}
