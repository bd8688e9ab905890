/*
 * Starts the taskbar tool. Main first makes the bundled native libraries loadable, then Run picks
 * one path: uninstall, install or update, hand the arguments to a copy that is already running,
 * restore the taskbars, or start fully. The first copy holds a named mutex and listens on a named
 * pipe through CommandPipe. Later launches that can't get the mutex send their arguments down that
 * pipe, and the listener passes them to the UI dispatcher. Taskbar restoring is hooked to session
 * end, unhandled exceptions, process exit and normal shutdown through the shared `running`
 * reference, which is set only once the app object exists.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using TaskNest.Core;
using TaskNest.Shell;
using TaskNest.UI;

namespace TaskNest;

internal static class Program
{
    /// <summary>
    /// Collects messages while LoadNativeLibraries runs, before the log exists; Run writes it once
    /// Log.Start has been called.
    /// </summary>
    private static string nativeNote = "";

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern bool TerminateProcess(nint process, uint exitCode);

    [STAThread]
    public static int Main(string[] args)
    {
        // Must come before Run, which creates WPF Application objects whose P/Invokes depend on
        // the resolver set up here.
        LoadNativeLibraries();
        var code = Run(args);
        // TerminateProcess, not Environment.Exit: WPF/JIT teardown can hang and leave the
        // whole taskbar frozen. We're done; skip teardown.
        TerminateProcess(GetCurrentProcess(), (uint)code);
        return code;
    }

    /// <summary>
    /// TaskNest can run as one self-contained file, so its native libraries travel inside
    /// the assembly (as embedded resources). They must be on disk to be loaded by name —
    /// <em>before</em> anything needs them — which we do here, once, hash-checked.<br />
    /// When there's a real file (a <c>--portable</c> folder, or the build itself) the normal
    /// loader already finds them next to it, and this does nothing.
    /// </summary>
    private static void LoadNativeLibraries()
    {
        var me = typeof(Program).Assembly;
        if (!string.IsNullOrEmpty(me.Location))
        {
            return;
        }

        var libraries = me.GetManifestResourceNames()
            .Where(n => n.StartsWith("native/", StringComparison.Ordinal))
            .Select(n =>
            {
                // This stream is opened only to read the length and is then disposed; the factory
                // opens a fresh stream each time Unpack needs the bytes, and "native/" is stripped
                // so "native/x.dll" becomes "x.dll".
                using var probe = me.GetManifestResourceStream(n)!;
                return new NativeLibraries.Library(n.Substring("native/".Length), probe.Length,
                    () => me.GetManifestResourceStream(n));
            })
            .ToList();
        if (libraries.Count == 0)
        {
            return;
        }

        // Keyed by the build; a new build gets a new folder.
        var stamp = me.ManifestModule.ModuleVersionId.ToString("N")[..12];
        // AppEnv.TestData, when set, takes the place of the install folder.
        var folder = Path.Combine(AppEnv.TestData ?? Installer.InstallFolder, "native");
        List<string> files;
        try
        {
            files = NativeLibraries.Unpack(libraries, folder, stamp);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // No stable folder to use (AppData gone, or a read-only one) — still correct to
            // keep them for this run: the OS keeps the module loaded while they're mapped,
            // and Temp is cleaned out when it gets full.
            nativeNote = $"native libraries: {folder} unusable ({e.Message}), using Temp. ";
            // If this second Unpack also throws, nothing here catches it.
            folder = Path.Combine(Path.GetTempPath(), "TaskNest-native");
            files = NativeLibraries.Unpack(libraries, folder, stamp);
        }

        // Keys are file names without extension, compared case-insensitively, so an import of
        // "Foo" or "foo.dll" finds the same handle.
        var handles = new Dictionary<string, nint>(StringComparer.OrdinalIgnoreCase);
        foreach (var dll in files)
        {
            // NativeLibrary.Load throws if a file can't be loaded; a later file with the same base
            // name replaces the earlier handle.
            handles[Path.GetFileNameWithoutExtension(dll)] = NativeLibrary.Load(dll);
        }

        // Returning nint.Zero for names not unpacked here lets the runtime fall back to its normal
        // probing.
        DllImportResolver resolver = (name, _, _) =>
            handles.TryGetValue(Path.GetFileNameWithoutExtension(name), out var handle) ? handle : nint.Zero;
        // WPF is on the scene by now, so the resolver has to be in place on its assemblies
        // too, before the runtime resolves a P/Invoke.
        foreach (var asm in new[] { typeof(UIElement).Assembly, typeof(Window).Assembly, typeof(DependencyObject).Assembly }.Distinct())
        {
            // SetDllImportResolver throws InvalidOperationException when the assembly already has
            // a resolver; that one is kept. Distinct avoids a second call on the same assembly.
            try { NativeLibrary.SetDllImportResolver(asm, resolver); } catch (InvalidOperationException) { }
        }

        // Appends, so a Temp fallback message written above is kept in front.
        nativeNote += $"native libraries loaded from {Path.Combine(folder, stamp)} ({string.Join(", ", handles.Keys)})";
    }

    private static void WaitForShell(TimeSpan limit)
    {
        var clock = Stopwatch.StartNew();
        // Polls every 150 ms until the taskbar window exists or the limit passes; reaching the
        // limit just ends the wait.
        while (Native.FindWindowEx(IntPtr.Zero, IntPtr.Zero, "Shell_TrayWnd", null) == IntPtr.Zero && clock.Elapsed < limit)
        {
            Thread.Sleep(150);
        }
        // A taskbar found on the first checks counts as already up and gets no settling pause.
        // Found after 450 ms, it waits 1500 ms more, and the same pause follows a 90 s timeout.
        if (clock.ElapsedMilliseconds > 200)
        {
            // The taskbar window just appeared; give the shell a moment to settle.
            Thread.Sleep(1500);
        }
        Log.Write($"the taskbar is ready after {clock.ElapsedMilliseconds} ms");
    }

    private static int Run(string[] args)
    {
        // Checked before the mutex, so it runs even while another copy is running.
        if (args.Contains("--uninstall"))
        {
            Installer.Uninstall(args.Contains("--silent"));
            return 0;
        }
        // In a sandbox, or when installing isn't possible, the flag is ignored and start-up
        // carries on below.
        if (args.Contains("--install") && !AppEnv.Sandbox && Installer.CanInstall)
        {
            // From the dialog and from the update path — no window of its own, so the user
            // doesn't get a zero-step "your TaskNest is up to date" screen over another app.
            if (args.Contains("--silent"))
            {
                Installer.Install(null, silent: true);
                return 0;
            }
            // Kept only as Application.Current so SetupWindow has an application to run under,
            // with shutdown left to it.
            new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            SetupWindow.RunUpdate();
            return 0;
        }

        // --wait-for <pid>: wait for the previous copy to leave, so the single-instance
        // check below doesn't see it still running and quit.
        var waitIndex = Array.IndexOf(args, "--wait-for");
        // The flag needs a number after it; "--wait-for" as the last argument, or with a
        // non-numeric value, is ignored.
        if (waitIndex >= 0 && waitIndex + 1 < args.Length && int.TryParse(args[waitIndex + 1], out var waitPid))
        {
            Installer.WaitForExit(waitPid);
        }

        // owned is true only if this process got the mutex; the using releases it when Run
        // returns.
        using var mutex = new Mutex(true, AppEnv.MutexName, out var owned);
        if (!owned)
        {
            // A START-menu / shortcut launch when TaskNest isn't installed yet: ask, rather
            // than doing nothing (there would be no other TaskNest in that case).
            if (args.Length == 0 && !AppEnv.Sandbox && Installer.CanInstall
                && !Installer.IsInstalled && !Installer.SameCopyRunning())
            {
                // This process doesn't own the mutex, so the handle is only closed before the
                // dialog runs.
                mutex.Dispose();
                new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                SetupWindow.Ask(offerDestination: true);
                return 0;
            }
            // A bare relaunch asks the running copy for its settings; if nothing answers, Send
            // gives up quietly.
            CommandPipe.Send(args.Length == 0 ? ["--settings"] : args);
            return 0;
        }

        // Logging starts only after the mutex is held, so just one copy writes the log.
        Directory.CreateDirectory(AppEnv.DataFolder);
        Log.Start(AppEnv.DataFolder);
        Log.Write($"TaskNest {AppEnv.Version} starting ({string.Join(' ', args)}){(AppEnv.Sandbox ? " [sandbox]" : "")}");
        if (nativeNote.Length > 0)
        {
            Log.Write(nativeNote);
        }

        // Reached only while holding the mutex, so it restores only when no other copy is running,
        // and exits without a UI.
        if (args.Contains("--restore"))
        {
            Recovery.RestoreEverything();
            Log.Write("restored the taskbar (TaskNest wasn't running)");
            return 0;
        }

        // At Windows startup, let the shell finish loading first: showing every taskbar
        // (UI Automation) and grabbing the tray can hang against a busy explorer.exe, and a
        // hang there freezes the whole taskbar.
        if (args.Contains("--startup") && !AppEnv.Sandbox)
        {
            WaitForShell(TimeSpan.FromSeconds(90));
        }

        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        TaskNestApp? running = null;

        // running stays null until the TaskNestApp is created below, so earlier events restore
        // nothing through it.
        app.SessionEnding += (_, e) => { Log.Write($"session ending: {e.ReasonSessionEnding}"); running?.RestoreTaskbars(); };
        // Marking it handled keeps the dispatcher loop, and so the app, running after a UI
        // exception.
        app.DispatcherUnhandledException += (_, e) => { Log.Write("unhandled", e.Exception); e.Handled = true; };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Log.Write("fatal", (Exception)e.ExceptionObject);
            running?.RestoreTaskbars();
            // Runs even when running is null, covering a crash before the app object exists.
            Recovery.RestoreEverything();
        };
        // TerminateProcess in Main skips managed shutdown, so this handler can't be relied on
        // after Run returns; the explicit call at the end covers that.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => running?.RestoreTaskbars();

        // A portable (unconfigured) copy asks where to install
        // (portable/startup launches and sandbox test runs skip this).
        if (!AppEnv.Sandbox && Installer.CanInstall && !Installer.IsInstalled
            && !args.Contains("--portable") && !args.Contains("--startup"))
        {
            // Keep the mutex while the dialog is up, or another start would ask again.
            var choice = SetupWindow.Ask(offerDestination: false, beforeInstalled: () => mutex.ReleaseMutex());
            // Only the Portable choice starts this copy in place.
            if (choice != SetupWindow.Choice.Portable)
            {
                return 0; // installed (which starts the new copy) or given up
            }
        }

        var main = new TaskNestApp(app.Dispatcher);
        running = main;
        // Queued so Start runs inside app.Run's loop. A failure restores the taskbars, tells the
        // user, and shuts down with exit code 1.
        app.Dispatcher.BeginInvoke(() =>
        {
            try
            {
                main.Start(args);
            }
            catch (Exception e)
            {
                Log.Write("start", e);
                main.RestoreTaskbars();
                MessageBox.Show($"TaskNest couldn't start:\n\n{e.Message}", "TaskNest", MessageBoxButton.OK, MessageBoxImage.Error);
                app.Shutdown(1);
            }
        });

        // Pipe commands are queued on the same dispatcher after Start, so they run once Start has
        // had its turn.
        CommandPipe.Listen(app.Dispatcher, main.HandleCommand);
        app.Run();
        Log.Write("TaskNest stopped");
        // Normal shutdown restores the taskbars here.
        main.RestoreTaskbars();
        return Environment.ExitCode;
    }
}

/// <summary>Lets a second launch of TaskNest hand its arguments to the running instance.</summary>
internal static class CommandPipe
{
    public static void Send(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", AppEnv.PipeName, PipeDirection.Out);
            // Throws TimeoutException after 3 s if no server is waiting; that is caught below.
            pipe.Connect(3000);
            using var writer = new StreamWriter(pipe, Encoding.UTF8);
            // Arguments are joined with the unit separator 0x1F, so ["--open", "a b"] travels as
            // one line. The listener drops empty entries, so an empty argument is lost.
            writer.WriteLine(string.Join('\x1f', args));
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException)
        {
            // No instance answered (it just closed) — nothing to do.
        }
    }

    public static void Listen(Dispatcher ui, Action<string[]> handle)
    {
        // A background thread, so this endless loop never keeps the process alive.
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // A new single-instance server is created for each client, so connections are
                    // served one at a time.
                    using var pipe = new NamedPipeServerStream(AppEnv.PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte);
                    pipe.WaitForConnection();
                    using var reader = new StreamReader(pipe, Encoding.UTF8);
                    var line = reader.ReadLine();
                    if (line is null)
                    {
                        // A client that connected and sent nothing is ignored.
                        continue;
                    }
                    var args = line.Split('\x1f', StringSplitOptions.RemoveEmptyEntries);
                    // The handler always runs on the UI thread; this thread goes straight back to
                    // waiting.
                    ui.BeginInvoke(() => handle(args));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // Waits half a second before building a new server, for example while the pipe
                    // name is still in use.
                    Thread.Sleep(500);
                }
            }
        })
        { IsBackground = true, Name = "TaskNest commands" }.Start();
    }
}
