using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using WakeControlServerStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WakeControl.Tests;

/// <summary>
/// Each test runs in its own temp folder as the working directory (the C:\ProgramData\... paths
/// are plain file names there under Mono), with stand-ins for sc.exe and wmic first on PATH, the
/// activator pointed at the in-process stand-in server, and its UI on one thread.
/// </summary>
public abstract class Harness : IDisposable
{
    protected const string Dat = @"C:\ProgramData\WakeControl\license.dat";
    protected const string DeviceJson = @"C:\ProgramData\WakeControl\device.json";
    protected const string StatusJson = @"C:\ProgramData\WakeControl\agent-status.json";
    protected static readonly string ServerUrl = StartServer(null, out _);

    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "wct-" + Guid.NewGuid().ToString("N"));
    protected readonly List<(string Caption, string Text)> Boxes = new();
    protected DialogResult Answer = DialogResult.OK;
    private readonly string oldDir = Environment.CurrentDirectory;
    private readonly string? oldPath = Environment.GetEnvironmentVariable("PATH");

    protected Harness()
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("PATH", FakeBin + ":" + oldPath);
        Environment.SetEnvironmentVariable("WAKECONTROL_API_URL", ServerUrl);
        Environment.CurrentDirectory = Dir;
    }

    protected static string StartServer(TimeSpan? sessionLifetime, out StubServer server)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = new StubServer($"http://127.0.0.1:{port}/", sessionLifetime);
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>
    /// Stand-ins first on PATH, working in the test's folder: sc.exe logs its call and reports the
    /// service running; wmic prints the test's wmic-ALIAS.txt.
    /// </summary>
    private static readonly string FakeBin = Scripts(
        ("sc.exe", "echo \"$*\" >> sc.log; echo 'STATE : 4 RUNNING'"),
        ("wmic", "cat \"wmic-$1.txt\" 2>/dev/null"));

    private static string Scripts(params (string Name, string Body)[] scripts)
    {
        string dir = Path.Combine(AppContext.BaseDirectory, "fakebin");
        Directory.CreateDirectory(dir);
        foreach (var (name, body) in scripts)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x " + path)!.WaitForExit();
        }
        return dir;
    }

    /// <summary>
    /// Runs the body on the one UI thread of the test run (Mono's WinForms synchronization context
    /// stays bound to the first thread that used it), and answers each message box with Answer,
    /// recording its caption and text.
    /// </summary>
    protected void Ui(Action body)
    {
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (box.GetType().Name != "MessageBoxForm") continue;
                    string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box);
                    Boxes.Add((box.Text, text));
                    box.DialogResult = Answer;
                }
            };
            timer.Start();
            try { body(); }
            catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
            done.Set();
        });
        done.Wait();
        error?.Throw();
    }

    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            foreach (var action in work.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    protected static void PumpUntil(Func<bool> done, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The job did not get there in time.");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    protected static object? Call(object target, string name, params object?[] args)
    {
        var type = target as Type ?? target.GetType();
        var method = type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)!;
        return method.Invoke(target is Type ? null : target, args);
    }

    /// <summary>Calls an async member, pumps the UI until its task ends and returns its result.</summary>
    protected static object? Await(object target, string name, params object?[] args)
    {
        var task = (Task)Call(target, name, args)!;
        PumpUntil(() => task.IsCompleted, 60);
        task.GetAwaiter().GetResult();
        return task.GetType().GetProperty("Result")?.GetValue(task);
    }

    protected static T Get<T>(object target, string name)
    {
        var type = target.GetType();
        return (T)(type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(target) ?? type.GetProperty(name)!.GetValue(target))!;
    }

    protected static void Set(object target, string name, object? value)
    {
        target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(target, value);
    }

    /// <summary>Waits for a program that the job started beside the tests, ends it, and says whether it ran.</summary>
    protected static bool EndStarted(string exe, string argument = "", int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        bool found = false;
        do
        {
            foreach (string proc in Directory.GetDirectories("/proc"))
            {
                string cmd;
                try { cmd = File.ReadAllText(Path.Combine(proc, "cmdline")).Replace('\0', ' '); }
                catch { continue; }
                if (!int.TryParse(Path.GetFileName(proc), out int pid) || pid == Process.GetCurrentProcess().Id) continue;
                if (!cmd.Contains(Path.Combine(AppContext.BaseDirectory, exe)) || !cmd.Contains(argument)) continue;
                found = true;
                try { Process.GetProcessById(pid).Kill(); } catch { }
            }
            if (!found) Thread.Sleep(100);
        }
        while (!found && DateTime.UtcNow < deadline);
        return found;
    }

    public void Dispose()
    {
        EndStarted("WakeControlTray.exe", seconds: 0);
        EndStarted("WakeControlActivator.exe", seconds: 0);
        Environment.CurrentDirectory = oldDir;
        Environment.SetEnvironmentVariable("PATH", oldPath);
        Directory.Delete(Dir, true);
    }
}
