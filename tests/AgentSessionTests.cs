using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Xunit;

namespace CockpitTests;

// The agent's session with the desktop app, through the built Cockpit.LocalAgent as the app starts
// it: one JSON object a line on standard input and output. Each test has its own data folder.
public sealed class AgentSessionTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("cockpit-agent-").FullName;
    string Root => Directory.CreateDirectory(Path.Combine(dir, "root")).FullName;

    public void Dispose() => Directory.Delete(dir, true);

    sealed class Session : IDisposable
    {
        readonly Process process;
        readonly Channel<JsonObject> lines = Channel.CreateUnbounded<JsonObject>();
        readonly List<JsonObject> held = [];

        public Session(string data)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = data, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Cockpit.LocalAgent.dll"));
            start.Environment["XDG_DATA_HOME"] = data;
            start.Environment["PATH"] += ":" + Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/.dotnet/tools";
            process = Process.Start(start)!;
            _ = Task.Run(async () => { while (await process.StandardOutput.ReadLineAsync() is string line) lines.Writer.TryWrite(JsonNode.Parse(line)!.AsObject()); });
        }

        public void Send(JsonObject message) { process.StandardInput.WriteLine(message.ToJsonString()); process.StandardInput.Flush(); }

        // The first message of this type; those of other types are held for later.
        public async Task<JsonObject> Next(string type)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            while (true)
            {
                if (held.FirstOrDefault(message => message["type"]!.GetValue<string>() == type) is JsonObject found) { held.Remove(found); return found; }
                held.Add(await lines.Reader.ReadAsync(timeout.Token));
            }
        }

        public async Task<JsonObject> Call(int id, string name, JsonObject args, bool? allowed = null, bool all = false)
        {
            Send(new() { ["type"] = "call", ["id"] = id, ["name"] = name, ["args"] = args });
            if (allowed is bool answer) Send(new() { ["type"] = "reply", ["id"] = (await Next("approval"))["id"]!.GetValue<string>(), ["allowed"] = answer, ["all"] = all });
            return (await Next("result"))["result"]!.AsObject();
        }

        public async Task<JsonArray> Login(string root)
        {
            Send(new() { ["type"] = "login", ["account"] = "user@example.test", ["roots"] = new JsonArray(root) });
            return (await Next("job_notices"))["jobs"]!.AsArray();
        }

        public int End() { process.StandardInput.Close(); Assert.True(process.WaitForExit(30000)); return process.ExitCode; }
        public void Dispose() { if (!process.HasExited) process.Kill(true); process.Dispose(); }
    }

    [Fact]
    public async Task SessionAnswersCallsAndWritesOnlyAfterAnAllowingReply()
    {
        using var session = new Session(dir);
        await session.Login(Root);
        Assert.Equal(Root, (await session.Call(1, "list_roots", new()))["roots"]![0]!.GetValue<string>());
        var file = Path.Combine(Root, "note.txt");
        Assert.False((await session.Call(2, "write_file", new() { ["path"] = file, ["content"] = "no" }, allowed: false))["ok"]!.GetValue<bool>());
        Assert.False(File.Exists(file));
        Assert.True((await session.Call(3, "write_file", new() { ["path"] = file, ["content"] = "yes" }, allowed: true))["ok"]!.GetValue<bool>());
        Assert.Equal("yes", File.ReadAllText(file));
        Assert.False((await session.Call(4, "no_such_tool", new()))["ok"]!.GetValue<bool>());
        Assert.True((await session.Call(5, "list_roots", new()))["ok"]!.GetValue<bool>());
        Assert.Equal(0, session.End());
    }

    [Fact]
    public async Task FolderAllowedForAllJoinsTheRootsButAllowedOnceDoesNot()
    {
        using var session = new Session(dir);
        await session.Login(Root);
        var once = Directory.CreateDirectory(Path.Combine(dir, "once")).FullName;
        var always = Directory.CreateDirectory(Path.Combine(dir, "always")).FullName;
        File.WriteAllText(Path.Combine(once, "a.txt"), "a"); File.WriteAllText(Path.Combine(always, "b.txt"), "b");
        Assert.True((await session.Call(1, "read_file", new() { ["path"] = Path.Combine(once, "a.txt") }, allowed: true))["ok"]!.GetValue<bool>());
        Assert.True((await session.Call(2, "read_file", new() { ["path"] = Path.Combine(always, "b.txt") }, allowed: true, all: true))["ok"]!.GetValue<bool>());
        // Writes need the folder inside the roots; only the "all" answer put it there.
        Assert.False((await session.Call(3, "write_file", new() { ["path"] = Path.Combine(once, "c.txt"), ["content"] = "c" }))["ok"]!.GetValue<bool>());
        Assert.True((await session.Call(4, "write_file", new() { ["path"] = Path.Combine(always, "c.txt"), ["content"] = "c" }, allowed: true))["ok"]!.GetValue<bool>());
        Assert.Equal(2, (await session.Call(5, "list_roots", new()))["roots"]!.AsArray().Count);
    }

    [Fact]
    public async Task JobLeftRunningAtEndOfInputIsNoticedAtNextLoginUntilAcknowledged()
    {
        string id;
        using (var session = new Session(dir))
        {
            await session.Login(Root);
            id = (await session.Call(1, "start_job", new() { ["command"] = "Start-Sleep -Seconds 60", ["cwd"] = Root }, allowed: true))["job_id"]!.GetValue<string>();
            Assert.Equal(0, session.End());
        }
        using (var session = new Session(dir))
        {
            var notice = Assert.Single(await session.Login(Root))!;
            Assert.Equal((id, "stopped", "disconnect"), (notice["job_id"]!.GetValue<string>(), notice["state"]!.GetValue<string>(), notice["reason"]!.GetValue<string>()));
            session.Send(new() { ["type"] = "ack", ["job_ids"] = new JsonArray(id) });
            session.Send(new() { ["type"] = "notices" });
            Assert.Empty((await session.Next("job_notices"))["jobs"]!.AsArray());
        }
    }

    [Fact]
    public async Task CancelEndsARunningCommand()
    {
        using var session = new Session(dir);
        await session.Login(Root);
        session.Send(new() { ["type"] = "call", ["id"] = 1, ["name"] = "run_command", ["args"] = new JsonObject { ["command"] = "Start-Sleep -Seconds 60", ["cwd"] = Root } });
        session.Send(new() { ["type"] = "reply", ["id"] = (await session.Next("approval"))["id"]!.GetValue<string>(), ["allowed"] = true, ["all"] = false });
        await Task.Delay(1000);
        var watch = Stopwatch.StartNew();
        session.Send(new() { ["type"] = "cancel", ["id"] = 1 });
        Assert.False((await session.Next("result"))["result"]!["ok"]!.GetValue<bool>());
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20));
    }

    // Needs the X display that check.sh provides.
    [Fact]
    public async Task ControlGrantedByReplyIsStoppedByTheApp()
    {
        using var session = new Session(dir);
        await session.Login(Root);
        Assert.True((await session.Call(1, "computer", new() { ["action"] = "cursor_position" }, allowed: true))["ok"]!.GetValue<bool>());
        Assert.True((await session.Next("control"))["active"]!.GetValue<bool>());
        session.Send(new() { ["type"] = "stop_control" });
        Assert.Equal("user_stop", (await session.Next("control"))["reason"]!.GetValue<string>());
        Assert.Equal("stopped", (await session.Call(2, "computer", new() { ["action"] = "cursor_position" }))["control_event"]!.GetValue<string>());
    }
}
