/*
 * Runs X11 command-line tools as child processes and parses their output for the computer tool.
 * Desktop runs one command, waits for it, and throws InvalidOperationException on a hang or a
 * nonzero exit; a missing program surfaces as Win32Exception. The readers built on it turn these
 * errors into a refusal message, an empty display list or a null focus. When the static probes are
 * set, they replace the matching reader or input call.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace CockpitLocal;

/// <summary>
/// The desktop calls under the computer tool, all in one place: X11 through xrandr, xdotool and
/// ImageMagick's import. The probes replace them when set, and only then.
/// </summary>
internal sealed partial class FileTools
{
    /// <summary>
    /// App is the process name read from /proc; Window is xdotool's decimal window id.
    /// </summary>
    internal sealed record Focus(int Pid, string App, long Window, string Title);
    /// <summary>
    /// Origin and size in screen pixels.
    /// </summary>
    internal sealed record Display(bool Main, int X, int Y, int W, int H);
    /// <summary>
    /// Static, so one setting applies to every FileTools instance.
    /// </summary>
    internal static Func<string?>? PermissionProbe;
    internal static Func<(double X, double Y)>? CursorProbe;
    internal static Action<string>? InputProbe;
    internal static Func<JsonObject>? ShotProbe;
    internal static Func<Focus?>? FocusProbe;

    private static byte[] Desktop(params string[] command)
    {
        // Standard input is closed right after start so a tool that reads it ends; standard error
        // is read concurrently with the output so neither pipe can fill and stall the child.
        var start = new ProcessStartInfo(command[0]) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in command[1..]) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        using var output = new MemoryStream();
        // Up to 10 seconds for the output to finish, then up to 10 more for the exit; otherwise
        // the process is killed.
        if (!process.StandardOutput.BaseStream.CopyToAsync(output).Wait(10000) || !process.WaitForExit(10000)) { process.Kill(); throw new InvalidOperationException(command[0] + " 没有响应"); }
        // The tool's standard error text becomes the exception message.
        if (process.ExitCode != 0) throw new InvalidOperationException(command[0] + "：" + error.Result.Trim());
        return output.ToArray();
    }

    private static string DesktopText(params string[] command) => Encoding.UTF8.GetString(Desktop(command)).Trim();

    /// A message when no display can be reached, else null.
    private static string? Permission()
    {
        // DISPLAY must be set, and xdotool must then manage to talk to that display.
        var display = Environment.GetEnvironmentVariable("DISPLAY");
        if (string.IsNullOrEmpty(display)) return "连接不到桌面（没有设置 DISPLAY），不能操作屏幕";
        try { Desktop("xdotool", "getdisplaygeometry"); return null; }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception) { return $"连接不到桌面 {display}，不能操作屏幕：{error.Message}"; }
    }

    /// The displays, the main one first; none where xrandr can't answer.
    internal static Display[] Displays()
    {
        try
        {
            // A line such as " 0: +*eDP-1 1920/344x1080/193+0+0  eDP-1" gives the star, width
            // 1920, height 1080 and origin 0,0; the record takes X and Y before W and H.
            var all = Regex.Matches(DesktopText("xrandr", "--listmonitors"), @"^\s*\d+:\s+\+?(\*?)\S+\s+(\d+)/\d+x(\d+)/\d+\+(-?\d+)\+(-?\d+)", RegexOptions.Multiline)
                .Select(m => new Display(m.Groups[1].Value == "*", int.Parse(m.Groups[4].Value), int.Parse(m.Groups[5].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value))).ToList();
            // The primary monitor is marked with *; without one the first counts as main.
            var main = Math.Max(0, all.FindIndex(d => d.Main));
            // Exactly one display ends up marked Main, and the sort is stable, so the others keep
            // xrandr's order.
            return all.Select((d, i) => d with { Main = i == main }).OrderBy(d => d.Main ? 0 : 1).ToArray();
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception) { return []; }
    }

    /// The focused window, or null where none can be read.
    internal static Focus? ReadFocus()
    {
        try
        {
            // Any failure along the way, including a missing /proc entry, yields null.
            var window = DesktopText("xdotool", "getwindowfocus");
            var pid = int.Parse(DesktopText("xdotool", "getwindowpid", window));
            return new Focus(pid, File.ReadAllText($"/proc/{pid}/comm").Trim(), long.Parse(window), DesktopText("xdotool", "getwindowname", window));
        }
        catch (Exception) { return null; }
    }

    private static (double X, double Y) ReadCursor()
    {
        // The --shell output has lines such as "X=812", read here with a multiline regex.
        var shell = DesktopText("xdotool", "getmouselocation", "--shell");
        double Value(string name) => double.Parse(Regex.Match(shell, "^" + name + "=(-?\\d+)", RegexOptions.Multiline).Groups[1].Value);
        return (Value("X"), Value("Y"));
    }

    private static JsonObject Capture(Display display)
    {
        // The whole root window is captured as PNG, and the display's rectangle is cut from it.
        using var screen = SKBitmap.Decode(Desktop("import", "-window", "root", "png:-")) ?? throw new InvalidDataException("截图无法解码");
        using var part = new SKBitmap();
        if (!screen.ExtractSubset(part, SKRectI.Create(display.X, display.Y, display.W, display.H))) throw new InvalidDataException("截图里没有这个显示器");
        var (data, width, height) = Jpeg(part);
        return new() { ["ok"] = true, ["image"] = new JsonObject { ["mime"] = "image/jpeg", ["data"] = data }, ["width"] = width, ["height"] = height };
    }

    private static void ClickAt(int x, int y) => Desktop("xdotool", "mousemove", x.ToString(), y.ToString(), "click", "1");
    /// <summary>
    /// "--" ends option parsing, so text starting with a dash is typed rather than read as an
    /// option; --delay puts 20 ms between keystrokes.
    /// </summary>
    private static void TypeText(string text) => Desktop("xdotool", "type", "--delay", "20", "--", text);
    private static void PressKey(string combo) => Desktop("xdotool", "key", "--", combo);
}
