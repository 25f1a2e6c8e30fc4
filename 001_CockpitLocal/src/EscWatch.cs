using System.ComponentModel;
using System.Diagnostics;

namespace CockpitLocal;

/// <summary>
/// The Esc key that takes screen control back. The listener reads X11's raw key events from
/// `xinput test-xi2 --root`, where a RawKeyPress with detail 9 is Esc. StartProbe stands in for it
/// when set.
/// </summary>
internal static class EscWatch
{
    internal static Func<bool>? StartProbe;
    private static readonly object Sync = new();
    private static Process? listener;
    private static Action? handler;

    internal static bool Active { get { lock (Sync) return handler != null; } }

    /// True when a listener started; onEsc then runs on the next press.
    internal static bool Start(Action onEsc)
    {
        Stop();
        var started = StartProbe != null ? StartProbe() : Listen();
        if (started) lock (Sync) handler = onEsc;
        return started;
    }

    internal static void Stop()
    {
        Process? old;
        lock (Sync) { handler = null; old = listener; listener = null; }
        if (old == null) return;
        try { old.Kill(); } catch (InvalidOperationException) { }
        old.Dispose();
    }

    /// Runs the handler once, as a press does; nothing happens while nobody listens.
    internal static void Fire()
    {
        Action? action;
        lock (Sync) { action = handler; handler = null; }
        action?.Invoke();
    }

    private static bool Listen()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return false;
        var start = new ProcessStartInfo("xinput") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add("test-xi2"); start.ArgumentList.Add("--root");
        Process process;
        try { process = Process.Start(start)!; } catch (Win32Exception) { return false; }
        // xinput lists the devices once it is connected, then selects the root's events; no line
        // within a second, or an exit right after (another client holds the selection), means no
        // listener.
        var first = process.StandardOutput.ReadLineAsync();
        if (!first.Wait(1000) || first.Result == null || process.WaitForExit(200)) { try { process.Kill(); } catch (InvalidOperationException) { } process.Dispose(); return false; }
        lock (Sync) listener = process;
        _ = Task.Run(async () =>
        {
            var raw = false;
            try
            {
                while (await process.StandardOutput.ReadLineAsync() is string line)
                {
                    if (line.StartsWith("EVENT", StringComparison.Ordinal)) raw = line.Contains("(RawKeyPress)");
                    else if (raw && line.Trim() == "detail: 9") { raw = false; lock (Sync) if (listener != process) return; Fire(); }
                }
            }
            catch (Exception error) when (error is ObjectDisposedException or InvalidOperationException) { }
        });
        return true;
    }
}
