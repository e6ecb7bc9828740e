/*
 * Tests of the updater. Each test copies the program's files into a fresh install folder and
 * writes a config that points at a local HTTP server process. It publishes a version.json and a
 * package zip there, runs the updater's Main on one shared STA thread, and drives its window by
 * clicking buttons. Assertions cover the view shown, the files left in the install folder, the
 * saved config and the processes the updater starts, which are found in /proc and killed. Static
 * updater state is reset in the constructor because every test runs in the same process and on the
 * same UI thread.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using DRARELOR.CPF.Update;
using DRARELOR.CPF.Update.Config;
using DRARELOR.CPF.Update.Services;
using DRARELOR.CPF.Update.UserControls;
using DRARELOR.CPF.Update.Util;
using DRARELOR.PrintScreen.Core.Util;
using ICSharpCode.SharpZipLib.Zip;
using static Helpers;

/// <summary>The update server stand-in (stubs/UpdateServer) on a free port of 127.0.0.1, serving a throwaway release folder.</summary>
public sealed class UpdateServerFixture : IDisposable
{
    /// <summary>
    /// Each fixture gets its own release root, and tests publish into its release subfolder.
    /// </summary>
    public readonly string Release = TempDir();
    public readonly int Port = FreePort();
    /// <summary>
    /// Lines the server prints to standard output. Output arrives on another thread, so the list is
    /// read and written under a lock on itself.
    /// </summary>
    public readonly List<string> Requests = new();
    readonly Process _server;

    public UpdateServerFixture()
    {
        // Runs the server executable under mono from the test output folder, with the port and
        // release root as arguments.
        _server = Process.Start(new ProcessStartInfo("mono", $"UpdateServer.exe {Port} \"{Release}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
        })!;
        _server.OutputDataReceived += (_, e) => { lock (Requests) Requests.Add(e.Data ?? ""); };
        _server.BeginOutputReadLine();
        // Blocks for up to 15 seconds until a line with this text arrives, so tests only start
        // once the server has reported in.
        WaitUntil(() => Count("update server") > 0);
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port. The listener is stopped again so the port can be
        // passed to the server, or used as a port nobody listens on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Counts matching lines, not occurrences; tests compare the count before and after an action.
    /// </summary>
    public int Count(string text) { lock (Requests) return Requests.Count(line => line.Contains(text)); }

    public void Dispose() => _server.Kill();
}

public class UpdaterTests : IClassFixture<UpdateServerFixture>, IDisposable
{
    static readonly Type Program = typeof(FrmCheckUpdate).Assembly.GetType("DRARELOR.CPF.Update.Program")!;
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Actions queued here run in order on one STA thread for the whole test class, so every
    /// updater run uses the same UI thread, as a single updater process would.
    /// </summary>
    static readonly BlockingCollection<Action> Ui = new();
    /// <summary>
    /// These files are copied into each install folder and added to every package, so an update
    /// replaces them with identical files.
    /// </summary>
    static readonly string[] ProgramFiles = ["PrintScreen.exe", "PrintScreen.exe.config", "libuser32.so"];
    readonly UpdateServerFixture _server;
    readonly string _install = TempDir();
    readonly string _channel;

    /// <summary>
    /// Starts the consumer thread once. The collection is never completed, so the thread keeps
    /// taking actions until the process ends.
    /// </summary>
    static UpdaterTests() => StartSta(() => { foreach (var action in Ui.GetConsumingEnumerable()) action(); });

    public UpdaterTests(UpdateServerFixture server)
    {
        _server = server;
        _channel = Path.Combine(server.Release, "release");
        Directory.CreateDirectory(Path.Combine(_install, "Update"));
        Directory.CreateDirectory(Path.Combine(_install, "Plugins"));
        // old.txt and Plugins/old.dll mark the old install: a successful update must remove both,
        // and a failed one must leave old.txt in place.
        File.WriteAllText(Path.Combine(_install, "old.txt"), "1.0.0");
        File.WriteAllText(Path.Combine(_install, "Plugins", "old.dll"), "1.0.0");
        foreach (var name in ProgramFiles)
            File.Copy(Path.Combine(Bin, name), Path.Combine(_install, name));
        Settings(server.Port);
        // This setting is static, so each test points it at its own install.
        Paths.UpdateDirectory = Path.Combine(_install, "Update");
        // Clearing the non-public static fields of Messages, along with the download list, the
        // update flag and the SystemInfo flags, undoes what an earlier test's run left in this
        // shared process.
        foreach (var field in typeof(Messages).GetFields(BindingFlags.NonPublic | BindingFlags.Static)) field.SetValue(null, null);
        MainBusiness.DownloadFiles.Clear();
        typeof(MainBusiness).GetProperty(nameof(MainBusiness.IsNeedUpdate))!.SetValue(null, false);
        SystemInfo.ContainerForm = null;
        SystemInfo.NetworkError = SystemInfo.IsFileInvalid = SystemInfo.IsInUse = false;
    }

    /// <summary>Closes a window that a failed test left open, so that the next test's updater can run.</summary>
    public void Dispose()
    {
        // Only a form that is still alive and has a handle can take the Close call on its own
        // thread.
        if (SystemInfo.ContainerForm is { IsDisposed: false, IsHandleCreated: true } form)
            On(form, new Action(form.Close));
    }

    /// <summary>
    /// The config claims version 1.0.0, so a published 1.1.0 counts as newer and 1.0.0 counts as
    /// the same.
    /// </summary>
    void Settings(int port) => File.WriteAllText(Path.Combine(_install, "Update", "MainConfig.json"),
        $"{{\"Version\":\"1.0.0\",\"VersionId\":1,\"UpdateServer\":\"http://127.0.0.1:{port}\"}}");

    /// <summary>Puts a release on the server: version.json and a package zip with PrintScreen's files and the given ones.</summary>
    void Publish(string version, bool force = false, params (string Name, string Text)[] files)
    {
        Directory.CreateDirectory(_channel);
        File.WriteAllText(Path.Combine(_channel, "version.json"),
            $"{{\"version_num\":\"{version}\",\"update_explain\":\"修复问题\",\"force_update\":{force.ToString().ToLower()},\"revision_id\":2}}");
        // Disposed when Publish returns, which completes the archive before any download reads it.
        using var zip = new ZipOutputStream(File.Create(Path.Combine(_channel, "package.zip")));
        // The given files come first, then the program files with a null text, which means their
        // bytes are copied from the test output folder.
        foreach (var (name, text) in files.Concat(ProgramFiles.Select(name => (name, (string)null!))))
        {
            zip.PutNextEntry(new ZipEntry(name));
            var bytes = text is null ? File.ReadAllBytes(Path.Combine(Bin, name)) : System.Text.Encoding.UTF8.GetBytes(text);
            zip.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>Runs the updater's Main on the one UI thread, as its process would.</summary>
    static Task Start() => OnUi(() => RunMain(Program));

    static Task OnUi(Action action)
    {
        var done = new TaskCompletionSource<bool>();
        // The task completes only after the action returns, so for Main it tracks the end of the
        // updater's message loop.
        Ui.Add(() => { action(); done.SetResult(true); });
        return done.Task;
    }

    /// <summary>
    /// Polls the current container form until it is an update window that is shown and has a
    /// handle.
    /// </summary>
    static FrmCheckUpdate Window => WaitFor(() => SystemInfo.ContainerForm is FrmCheckUpdate { IsHandleCreated: true, Visible: true } form ? form : null);

    static T Shows<T>() where T : UserControl
        => WaitFor(() => (T?)On(Window, new Func<T?>(() => Window.ContainerPanel.Controls.OfType<T>().FirstOrDefault())));

    static void Click(Button button) => On(button, new Action(button.PerformClick));

    /// <summary>Waits for a process started with this command line (mono names them all mono-sgen) and ends it.</summary>
    static void EndStarted(params string[] commandLine)
    {
        // Scans the numeric /proc entries and reads each cmdline. Its arguments are separated by
        // NUL characters, so each expected argument is matched as a substring of the whole line.
        var pid = WaitFor(() => Directory.GetDirectories("/proc").Select(Path.GetFileName)
            .FirstOrDefault(id => id.All(char.IsDigit) && TryRead($"/proc/{id}/cmdline") is { } line && commandLine.All(line.Contains)));
        Process.GetProcessById(int.Parse(pid!)).Kill();
    }

    /// <summary>
    /// A process can end between the listing and the read, so a read that fails with an IOException
    /// counts as no match.
    /// </summary>
    static string? TryRead(string path) { try { return File.ReadAllText(path); } catch (IOException) { return null; } }

    [Fact]
    public void A_newer_version_shows_its_version_and_remark_with_update_and_close()
    {
        Publish("1.1.0");
        var main = Start();
        var view = Shows<UCNewVersion>();
        // The first child holds the version line and the remark from version.json, joined with
        // CRLF.
        Assert.Equal("发现新版本：1.1.0\r\n修复问题", view.Controls[0].Text);
        Assert.True(Window.UpdateButton.Visible && Window.CloseButton.Visible && Window.ControlBox);
        Click(Window.CloseButton);
        // Main returns only after Close has ended the window.
        Assert.True(main.Wait(10000));
    }

    [Fact]
    public void The_same_version_shows_no_update_then_starts_PrintScreen_and_exits()
    {
        Publish("1.0.0");
        var main = Start();
        Shows<UCNoUpdateInfo>();
        Assert.True(main.Wait(10000));
        // After showing no update, the updater starts the installed PrintScreen.exe with
        // FromClosed, and the test ends that process.
        EndStarted(Path.Combine(_install, "PrintScreen.exe"), "FromClosed");
    }

    [Fact]
    public void With_the_server_down_it_shows_the_network_error_then_goes_on_as_no_update()
    {
        // A port that was freed just now has no listener, so the version check cannot connect.
        Settings(UpdateServerFixture.FreePort());
        var main = Start();
        Shows<UCNetworkError>();
        // The network error view is followed by the no-update view, and the run then ends as in
        // the same-version case.
        Shows<UCNoUpdateInfo>();
        Assert.True(main.Wait(10000));
        EndStarted(Path.Combine(_install, "PrintScreen.exe"), "FromClosed");
    }

    [Fact]
    public void Update_downloads_verifies_replaces_the_files_saves_the_version_and_starts_PrintScreen()
    {
        // delete.txt names a path relative to the install, written with a forward slash, that the
        // update must remove.
        Publish("1.1.0", false, ("new.txt", "1.1.0"), ("delete.txt", "Plugins/old.dll"));
        var main = Start();
        Shows<UCNewVersion>();
        Click(Window.UpdateButton);
        Shows<UCUpdateSuccess>();
        // The list is sorted ordinally. old.txt and delete.txt must be gone, and new.txt must have
        // come from the package.
        Assert.Equal(new[] { "PrintScreen.exe", "PrintScreen.exe.config", "libuser32.so", "new.txt" }, Directory.GetFiles(_install).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
        Assert.Empty(Directory.GetFiles(Path.Combine(_install, "Plugins")));
        // The version is matched with a space after the colon, as the rewritten config lays it
        // out.
        Assert.Contains("\"Version\": \"1.1.0\"", File.ReadAllText(Path.Combine(_install, "Update", "MainConfig.json")));
        // The download window is read after it has finished, so its label shows the last step, 2
        // of 2.
        Assert.Equal(("2/2 正在解压主程序文件...", 5), (SystemInfo.DownloadForm.LabelUpgradeProgres.Text, SystemInfo.DownloadForm.CurrentProgress.Value));
        Assert.True(main.Wait(10000));
        EndStarted(Path.Combine(_install, "PrintScreen.exe"), "FromUpdate");
    }

    [Fact]
    public void A_package_whose_md5_differs_is_not_installed_and_restart_starts_a_fresh_updater_that_checks_again()
    {
        // The updater and its libraries are copied into Update, because the restart starts the
        // updater from there.
        foreach (var file in Directory.GetFiles(Bin).Where(f => f.EndsWith(".dll") || f.Contains("DRARELOR.CPF.Update.exe")))
            File.Copy(file, Path.Combine(_install, "Update", Path.GetFileName(file)));
        Publish("1.1.0");
        var main = Start();
        Shows<UCNewVersion>();
        // Replacing the package after the new-version view appeared makes the downloaded zip
        // differ from the one known at the check, so it fails verification.
        Publish("1.1.0", false, ("changed.txt", "not the package that was checked"));
        Click(Window.UpdateButton);
        Assert.Equal("更新文件未通过验证，程序升级未完成，请重新更新。", Shows<UCUpdateError>().Controls[0].Text);
        Assert.True(File.Exists(Path.Combine(_install, "old.txt")));
        Assert.True(Window.RestartButton.Visible);
        // Counts version requests before the restart, so a higher count afterwards shows that the
        // new updater checked again.
        var checks = _server.Count("/version");
        Click(Window.RestartButton);
        Assert.True(main.Wait(10000));
        WaitUntil(() => _server.Count("/version") > checks);
        // The fresh updater runs from the Update folder with the mutil=1 argument, and the test
        // ends it.
        EndStarted(Path.Combine(_install, "Update", "DRARELOR.CPF.Update.exe"), "mutil=1");
    }

    [Fact]
    public void A_download_that_fails_shows_the_network_error_message()
    {
        Publish("1.1.0");
        var main = Start();
        Shows<UCNewVersion>();
        // Deleting the package makes the download fail even though the version check succeeded.
        File.Delete(Path.Combine(_channel, "package.zip"));
        Click(Window.UpdateButton);
        Assert.Equal("网络未连接或者程序出错，主程序升级未完成，请稍后再试。", Shows<UCUpdateError>().Controls[0].Text);
        // Unlike a failed verification, a failed download offers no restart.
        Assert.False(Window.RestartButton.Visible);
        Assert.True(File.Exists(Path.Combine(_install, "old.txt")));
        // The window is closed directly so that Main returns and the shared UI thread is free for
        // the next test.
        On(Window, new Action(Window.Close));
        Assert.True(main.Wait(10000));
    }

    [Fact]
    public void A_forced_update_hides_the_control_box_and_close()
    {
        Publish("1.1.0", force: true);
        var main = Start();
        Shows<UCNewVersion>();
        // A forced update leaves the user no way to close the window, only the update button.
        Assert.False(Window.ControlBox || Window.CloseButton.Visible);
        Assert.True(Window.UpdateButton.Visible);
        On(Window, new Action(Window.Close));
        Assert.True(main.Wait(10000));
    }

    [Fact]
    public void A_partial_download_is_resumed_with_a_range_request()
    {
        Publish("1.1.0");
        var package = File.ReadAllBytes(Path.Combine(_channel, "package.zip"));
        var partial = Path.Combine(_install, "partial.zip");
        // A file that already holds the package's first 100 bytes makes the download resume rather
        // than start over.
        File.WriteAllBytes(partial, package.Take(100).ToArray());
        Assert.True(new Downloads(0, 0).DownloadAppointFile($"http://127.0.0.1:{_server.Port}/download/release/package.zip", partial, false));
        Assert.Equal(package, File.ReadAllBytes(partial));
        // The resumed request must ask for the range that starts at byte 100.
        Assert.Equal(1, _server.Count("bytes=100-"));

        // A server that ignores the range sends the whole file with 200.
        var port = UpdateServerFixture.FreePort();
        var plain = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        plain.Start();
        Task.Run(() =>
        {
            // GetContext serves a single request, and the reply ignores any Range header.
            var context = plain.GetContext();
            context.Response.ContentLength64 = package.Length;
            context.Response.OutputStream.Write(package, 0, package.Length);
            context.Response.Close();
        });
        File.WriteAllBytes(partial, package.Take(100).ToArray());
        Assert.True(new Downloads(0, 0).DownloadAppointFile($"http://127.0.0.1:{port}/package.zip", partial, false));
        plain.Stop();
        // The result must be the package itself, not the 100 bytes followed by the whole file
        // again.
        Assert.Equal(package, File.ReadAllBytes(partial));
    }

    [Fact]
    public void An_exception_while_starting_shows_its_message_and_a_second_updater_shows_running_and_exits()
    {
        // Truncated JSON makes loading the config throw during start.
        File.WriteAllText(Path.Combine(_install, "Update", "MainConfig.json"), "{\"Version\":");
        var main = Start();
        var box = OpenForm<FrmMessageBox>();
        Assert.StartsWith("更新发生错误：", box.Controls[0].Text);
        // The box's single button dismisses it, which lets Main return.
        Click(box.Controls.OfType<Button>().Single());
        Assert.True(main.Wait(10000));

        // The UI thread still holds the single-instance mutex, as a running updater does.
        var second = StartSta(() => RunMain(Program));
        // The message window is found by its title, and its text is read through its private
        // field.
        var message = WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "提示信息" && form.Visible));
        var text = Get<string>(message, "msgbox_text");
        On(message, new Action(message.Close));
        Assert.Equal("安检机客户端运行中！", text);
        // The second updater's thread must end once its message has been closed.
        Assert.True(second.Join(10000));
        // In this one process the second updater's Application.Exit leaves a quit message for the UI thread.
        Assert.True(OnUi(Application.DoEvents).Wait(15000));
    }
}
