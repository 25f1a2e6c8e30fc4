/*
 * Runs the "computer" tool's control session. Each call checks the action and whether the desktop
 * can be reached, reports a pending stop once, and ends control when its time is up or asks for
 * it. It then hands the action to screenshot, cursor, click, type or key. The session state is
 * guarded by sync: the grant, its deadline, whether Esc is watched, the last seen cursor, and the
 * focus, display and scale of the last screenshot. Clicks and input need a screenshot first,
 * because Refused compares the focused window with the one recorded at that screenshot.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace CockpitLocal;

/// <summary>
/// The computer tool: screen control with the user's consent. Control is granted for 15 or 60
/// minutes through AskControl and ends when the user presses Esc, moves the mouse while Esc is not
/// watched, or stops it in the app. Input goes out only while the focused window is the one seen in
/// the last screenshot.
/// </summary>
internal sealed partial class FileTools
{
    /// <summary>
    /// The only action names accepted; since the check comes first, "key" is the one left for the
    /// switch's default branch.
    /// </summary>
    private static readonly string[] Actions = ["screenshot", "cursor_position", "left_click", "type", "key"];
    /// <summary>
    /// Answer 0 denies, 2 grants 60 minutes and any other nonzero answer grants 15; a null delegate
    /// counts as a denial.
    /// </summary>
    internal Func<string, CancellationToken, Task<int>>? AskControl { get; set; }
    internal Func<JsonObject, Task>? ControlChanged { get; set; }
    /// Runs on Esc before control is revoked.
    internal Func<Task>? EscPressed { get; set; }
    /// <summary>
    /// Guards the session fields below.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// escWatched is whether this grant started an Esc listener; shot is whether a screenshot has
    /// been taken since the grant.
    /// </summary>
    private bool active, escWatched, shot;
    /// <summary>
    /// UTC deadline of the grant; it is checked at the start of each call, not by a timer.
    /// </summary>
    private DateTime until;
    // The reason of the last RevokeControl, answered once as "stopped" by the next call.
    private string? stopped;
    /// <summary>
    /// Last cursor position in screen pixels. Without Esc, a move of more than 5 pixels from it
    /// ends control; Click and Position update it so the tool's own moves don't count.
    /// </summary>
    private (double X, double Y) seen;
    private Focus? shotFocus;
    /// <summary>
    /// Null when ShotProbe supplies the screenshot; the display origin is then taken as 0,0.
    /// </summary>
    private Display? shotDisplay;
    /// <summary>
    /// Screen pixels per screenshot pixel; a 3136-wide display sent as 1568 wide gives 2.
    /// </summary>
    private double factor = 1;

    internal bool ControlActive { get { lock (sync) return active; } }

    /// <summary>
    /// With no ControlChanged handler this returns a completed task.
    /// </summary>
    private Task Notify(bool on, string reason, bool esc) =>
        ControlChanged?.Invoke(new JsonObject { ["type"] = "control", ["active"] = on, ["reason"] = reason, ["esc"] = esc }) ?? Task.CompletedTask;

    /// Ends control; the notice goes out once however often this is called.
    internal Task RevokeControl(string reason) => Revoke(reason, true);

    /// <summary>
    /// The state is cleared under the lock and the listener is stopped and the notice sent outside
    /// it; a second call finds active false and returns at once. With remember false (expired,
    /// user_moved) the next call does not report a stop, because those callers deal with it
    /// themselves.
    /// </summary>
    private async Task Revoke(string reason, bool remember)
    {
        bool esc;
        lock (sync)
        {
            if (!active) return;
            active = shot = false; shotFocus = null;
            if (remember) stopped = reason;
            // Taken under the lock so EscWatch.Stop runs only when this grant started a listener.
            esc = escWatched; escWatched = false;
        }
        if (esc) EscWatch.Stop();
        await Notify(false, reason, esc);
    }

    /// <summary>
    /// Runs on the thread pool so the listener's read loop is not held up; EscPressed is awaited
    /// before control is revoked.
    /// </summary>
    private void OnEsc() => _ = Task.Run(async () => { if (EscPressed != null) await EscPressed(); await RevokeControl("user_esc"); });

    /// <summary>
    /// Drops control characters such as line breaks from text placed in the consent prompt.
    /// </summary>
    private static string Clean(string? text) => new((text ?? "").Where(c => !char.IsControl(c)).ToArray());

    /// <summary>
    /// Builds the consent question from _context's account and conversation and the purpose; an
    /// empty purpose gets a placeholder.
    /// </summary>
    private static string Prompt(JsonObject args)
    {
        var context = args["_context"] as JsonObject;
        var purpose = Clean(Str(args, "purpose"));
        return $"账号 {Clean(context?["account"]?.ToString())} 的对话「{Clean(context?["conversation"]?.ToString())}」请求操作这台电脑。\n目的：{(purpose.Length > 0 ? purpose : "（AI 没有说明）")}";
    }

    private (double X, double Y) Cursor() => CursorProbe != null ? CursorProbe() : ReadCursor();
    private static Focus? CurrentFocus() => FocusProbe != null ? FocusProbe() : ReadFocus();

    /// <summary>
    /// The order matters: a stop recorded by RevokeControl is reported before anything else, so
    /// after Esc the next call says so instead of asking for control again at once.
    /// </summary>
    private async Task<JsonObject> Computer(JsonObject args, CancellationToken ct)
    {
        var action = Str(args, "action") ?? "";
        if (!Actions.Contains(action)) return Fail($"computer 不支持 {action}；可用的操作：{string.Join(", ", Actions)}");
        // PermissionProbe replaces Permission when set; any non-null string is the refusal.
        if ((PermissionProbe ?? Permission)() is string problem) return Fail(problem);
        lock (sync)
            if (stopped is string reason)
            {
                stopped = null;
                return new() { ["ok"] = false, ["control_event"] = "stopped", ["error"] = reason == "user_esc" ? "用户按了 Esc，控制已收回；需要时请重新申请" : "用户停止了控制；需要时请重新申请" };
            }
        // An expired grant is revoked quietly, and the branch below then asks again within the
        // same call.
        if (ControlActive && DateTime.UtcNow > until) await Revoke("expired", false);
        string? granted = null, note = null;
        if (!ControlActive)
        {
            var answer = AskControl == null ? 0 : await AskControl(Prompt(args), ct);
            if (answer == 0) return new() { ["ok"] = false, ["control_event"] = "denied", ["error"] = "用户没有允许操作这台电脑" };
            var minutes = answer == 2 ? 60 : 15;
            // Returns false when no listener could start; mouse movement is then watched instead.
            var esc = EscWatch.Start(OnEsc);
            // The cursor read here is the baseline for the movement check.
            lock (sync) { active = true; escWatched = esc; shot = false; shotFocus = null; until = DateTime.UtcNow.AddMinutes(minutes); seen = Cursor(); }
            granted = "granted_" + minutes;
            note = $"已获得 {minutes} 分钟的控制；" + (esc ? "用户随时可以按 Esc 收回" : "Esc 收回不可用，用户动一下鼠标即收回");
            await Notify(true, granted, esc);
        }
        else if (!escWatched)
        {
            var now = Cursor();
            // With seen at (100,100), a cursor at (104,106) is 6 pixels off on Y, which takes
            // control back.
            if (Math.Abs(now.X - seen.X) > 5 || Math.Abs(now.Y - seen.Y) > 5)
            {
                await Revoke("user_moved", false);
                return new() { ["ok"] = false, ["control_event"] = "taken_back", ["error"] = "用户动了鼠标，控制已收回；需要时请重新申请" };
            }
            // The baseline moves each call, so the 5-pixel tolerance applies between calls, not
            // since the grant.
            seen = now;
        }
        var result = action switch
        {
            "screenshot" => Screenshot(Int(args, "display") ?? 0),
            "cursor_position" => Position(),
            "left_click" => Click(args),
            "type" => Type(Str(args, "text") ?? ""),
            _ => Key(Str(args, "text") ?? "", Int(args, "repeat") ?? 1),
        };
        // Only the call that obtained control carries the grant event and note, even when the
        // action itself failed.
        if (granted != null) { result["control_event"] = granted; result["control_note"] = note; }
        return result;
    }

    /// <summary>
    /// With ShotProbe set, the display index is ignored and not bounds-checked.
    /// </summary>
    private JsonObject Screenshot(int index)
    {
        var displays = ShotProbe == null ? Displays() : [];
        if (ShotProbe == null && (index < 0 || index >= displays.Length)) return Fail($"没有第 {index} 个显示器");
        var result = ShotProbe != null ? ShotProbe() : Capture(displays[index]);
        lock (sync)
        {
            shot = true; shotFocus = CurrentFocus();
            shotDisplay = ShotProbe == null ? displays[index] : null;
            // With a display 2560 wide and a screenshot 1568 wide the factor is about 1.63; with
            // no width in the result it stays 1.
            factor = shotDisplay != null && result["width"] is JsonNode width ? (double)shotDisplay.W / width.GetValue<int>() : 1;
        }
        return result;
    }

    private JsonObject Position()
    {
        // Maps the screen cursor back to screenshot pixels: display at X 1920, factor 2 and cursor
        // x 2920 give (2920-1920)/2 = 500.
        var (x, y) = seen = Cursor();
        return new() { ["ok"] = true, ["x"] = (int)((x - (shotDisplay?.X ?? 0)) / factor), ["y"] = (int)((y - (shotDisplay?.Y ?? 0)) / factor) };
    }

    private static string Name(Focus? focus) => focus == null ? "未知窗口" : focus.Title.Length > 0 ? focus.App + " · " + focus.Title : focus.App;

    /// <summary>
    /// Null while input may go out: the focused window is unknown (none, or id 0 with no title) or
    /// is the one of the last screenshot. Otherwise the refusal, telling how much already went out.
    /// </summary>
    private JsonObject? Refused(int sent, string unit)
    {
        // This comes before the focus check, so without a screenshot nothing goes out.
        if (!shot) return Fail("请先截图（screenshot）再点击或输入");
        var now = CurrentFocus();
        // Only the process id and window id must match, so a title change alone does not refuse;
        // an unreadable focus lets input through.
        if (now == null || now.Window == 0 && now.Title.Length == 0 || shotFocus is Focus then && then.Pid == now.Pid && then.Window == now.Window) return null;
        // The count already sent is reported so the caller knows how much of a partial input went
        // out.
        var error = $"焦点窗口从「{Name(shotFocus)}」变成了「{Name(now)}」，" + (sent > 0 ? $"只发出了前 {sent} {unit}" : "什么都没有发出") + "；请重新截图确认";
        return new() { ["ok"] = false, ["error"] = error, ["focus_changed"] = true, ["typed"] = sent };
    }

    private JsonObject Click(JsonObject args)
    {
        // The coordinate must be exactly two numbers, parsed with the invariant culture; text that
        // isn't a number throws, and Execute turns that into a failure.
        if ((args["coordinate"] as JsonArray)?.Select(value => double.Parse(value!.ToString(), CultureInfo.InvariantCulture)).ToArray() is not [var x, var y]) return Fail("left_click 需要 coordinate [x, y]");
        // Displays are records compared by value, so a display whose geometry changed since the
        // screenshot gives -1 here and is refused.
        if (shot && shotDisplay != null && (Int(args, "display") ?? 0) != Array.IndexOf(Displays(), shotDisplay)) return Fail("请先对这个显示器截图（screenshot）");
        if (Refused(0, "") is JsonObject refused) return refused;
        // The reverse of Position: origin 1920, factor 2 and x 500 give screen x 2920.
        int screenX = (int)((shotDisplay?.X ?? 0) + x * factor), screenY = (int)((shotDisplay?.Y ?? 0) + y * factor);
        if (InputProbe != null) InputProbe($"click {screenX},{screenY}"); else ClickAt(screenX, screenY);
        // Taken as the new baseline so the tool's own pointer move is not seen as the user moving.
        seen = (screenX, screenY);
        return new() { ["ok"] = true };
    }

    /// The text goes out eight characters at a time, the focus checked again before each part.
    private JsonObject Type(string text)
    {
        var sent = 0;
        while (sent < text.Length)
        {
            if (Refused(sent, "个字") is JsonObject refused) return refused;
            var length = Math.Min(8, text.Length - sent);
            // A part ending on a high surrogate takes one more character, so a surrogate pair is
            // never split between two parts.
            if (char.IsHighSurrogate(text[sent + length - 1]) && sent + length < text.Length) length++;
            if (InputProbe != null) InputProbe(text.Substring(sent, length)); else TypeText(text.Substring(sent, length));
            sent += length;
        }
        // The count is in UTF-16 code units.
        return new() { ["ok"] = true, ["typed"] = sent };
    }

    private JsonObject Key(string text, int repeat)
    {
        var (mods, key, error) = ParseCombo(text);
        if (error != null) return Fail(error);
        var combo = string.Join("+", mods.Append(KeySym(key)));
        // 0 becomes 1 and 500 becomes 100.
        repeat = Math.Clamp(repeat, 1, 100);
        for (var pressed = 0; pressed < repeat; pressed++)
        {
            // The focus is checked before every press, and the refusal reports how many presses
            // went out.
            if (Refused(pressed, "次") is JsonObject refused) return refused;
            if (InputProbe != null) InputProbe(combo); else PressKey(combo);
        }
        return new() { ["ok"] = true, ["typed"] = repeat };
    }

    /// <summary>
    /// Maps modifier names to xdotool's; cmd and command count as ctrl.
    /// </summary>
    private static readonly Dictionary<string, string> Modifiers = new()
    {
        ["ctrl"] = "ctrl", ["control"] = "ctrl", ["cmd"] = "ctrl", ["command"] = "ctrl", ["shift"] = "shift",
        ["alt"] = "alt", ["option"] = "alt", ["super"] = "super", ["win"] = "super", ["meta"] = "super",
    };

    /// <summary>
    /// Maps key names, lower-cased and without underscores, to X11 keysyms; f1 to f24 are added
    /// from a range.
    /// </summary>
    private static readonly Dictionary<string, string> Keys = new Dictionary<string, string>
    {
        ["return"] = "Return", ["enter"] = "Return", ["tab"] = "Tab", ["escape"] = "Escape", ["esc"] = "Escape", ["space"] = "space",
        ["backspace"] = "BackSpace", ["delete"] = "Delete", ["insert"] = "Insert", ["home"] = "Home", ["end"] = "End",
        ["pageup"] = "Page_Up", ["pagedown"] = "Page_Down", ["up"] = "Up", ["down"] = "Down", ["left"] = "Left", ["right"] = "Right",
        ["="] = "equal", ["-"] = "minus", [","] = "comma", ["."] = "period", ["/"] = "slash", [";"] = "semicolon",
        ["'"] = "apostrophe", ["["] = "bracketleft", ["]"] = "bracketright", ["\\"] = "backslash", ["`"] = "grave",
    }.Concat(Enumerable.Range(1, 24).Select(n => KeyValuePair.Create("f" + n, "F" + n))).ToDictionary();

    /// <summary>
    /// Single letters and digits have no entry and pass through as they are.
    /// </summary>
    private static string KeySym(string key) => Keys.TryGetValue(key, out var sym) ? sym : key;

    /// <summary>
    /// "cmd+shift+t" → modifiers, key and an error. cmd is ctrl here; names are lower-cased with
    /// underscores dropped, so X11 keysym spellings such as Page_Down are taken too.
    /// </summary>
    internal static (List<string> Mods, string Key, string? Error) ParseCombo(string combo)
    {
        // "Page_Down" becomes "pagedown", which matches the Keys entries.
        var parts = combo.Split('+').Select(part => part.Trim().ToLowerInvariant().Replace("_", "")).ToList();
        // Catches an empty combo, "ctrl+" and "ctrl++".
        if (parts.Any(part => part.Length == 0)) return ([], "", "按键写法不对：" + combo);
        var mods = new List<string>();
        // Every part before the last must be a modifier; repeats collapse, so "cmd+ctrl+c" gives
        // one ctrl.
        foreach (var part in parts[..^1])
        {
            if (!Modifiers.TryGetValue(part, out var mod)) return ([], "", "不认识的修饰键：" + part);
            if (!mods.Contains(mod)) mods.Add(mod);
        }
        var key = parts[^1];
        // On any error the modifier list comes back empty.
        return Keys.ContainsKey(key) || key.Length == 1 && char.IsAsciiLetterOrDigit(key[0]) ? (mods, key, null) : ([], "", "不认识的按键：" + key);
    }
}
