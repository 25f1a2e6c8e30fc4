using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;

namespace CockpitLocal;

/// <summary>
/// --test runs both self-check suites. Without arguments the agent is a session with the desktop
/// app over standard input and output, one JSON object a line.
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        Console.InputEncoding = Console.OutputEncoding = new UTF8Encoding(false);
        if (args is ["--test"])
        {
            var first = await AgentTests.Run();
            var second = await AgentTests.RunOfflineEndToEnd();
            return first != 0 || second != 0 ? 1 : 0;
        }
        // Beside the updater's data: approval policies, job logs and job events.
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Galvaria", "CockpitCustomer", "Agent");
        Directory.CreateDirectory(data);
        var writer = new SemaphoreSlim(1, 1);
        async Task Send(JsonObject message)
        {
            await writer.WaitAsync();
            try { await Console.Out.WriteLineAsync(message.ToJsonString()); await Console.Out.FlushAsync(); }
            finally { writer.Release(); }
        }
        var gate = new ApprovalGate(data, Send);
        string[] roots = [], granted = [];
        var tools = new FileTools(() => [.. roots, .. granted], gate.Request, async (folder, detail, ct) =>
        {
            var answer = await gate.RequestFolder(folder, detail, ct);
            // "Allow all for this folder" is kept only in this agent process.
            if (answer == 2) lock (gate) granted = [.. granted, folder];
            return answer > 0;
        }, gate.RequestEachTime, Path.Combine(data, "jobs")) { AskControl = gate.RequestControl, ControlChanged = Send };
        JobEvents? events = null;
        var account = "";
        var calls = new ConcurrentDictionary<string, CancellationTokenSource>();
        JsonObject Notices() => new() { ["type"] = "job_notices", ["jobs"] = events?.Take() };
        while (await Console.In.ReadLineAsync() is string line)
        {
            JsonObject message;
            try { message = JsonNode.Parse(line) as JsonObject ?? new JsonObject(); }
            catch (System.Text.Json.JsonException) { continue; }
            switch (message["type"]?.ToString())
            {
                case "login":
                    account = message["account"]?.ToString() ?? "";
                    gate.Activate(account);
                    roots = (message["roots"] as JsonArray ?? []).Select(root => root!.ToString()).ToArray();
                    tools.Tracker = events = new JobEvents(data, account);
                    events.CleanupOrphans();
                    await Send(Notices());
                    break;
                case "logout": gate.Deactivate(); break;
                case "call":
                    var id = message["id"]?.DeepClone();
                    var cancel = calls[id?.ToJsonString() ?? ""] = new CancellationTokenSource();
                    var (name, arguments) = (message["name"]?.ToString() ?? "", message["args"]?.DeepClone() as JsonObject ?? new JsonObject());
                    // Calls run side by side; each answers with its id when done.
                    _ = Task.Run(async () =>
                    {
                        var result = await tools.Execute(name, arguments, cancel.Token);
                        calls.TryRemove(id?.ToJsonString() ?? "", out _);
                        await Send(new JsonObject { ["type"] = "result", ["id"] = id, ["result"] = result });
                    });
                    break;
                case "cancel": if (calls.TryGetValue(message["id"]?.ToJsonString() ?? "", out var call)) call.Cancel(); break;
                case "reply": gate.Reply(message["id"]?.ToString() ?? "", message["allowed"]?.GetValue<bool>() ?? false, message["all"]?.GetValue<bool>() ?? false); break;
                case "revoke": gate.Revoke(account); break;
                case "stop_control": await tools.RevokeControl("user_stop"); break;
                case "notices": await Send(Notices()); break;
                case "ack": events?.Ack(message["job_ids"] as JsonArray ?? []); break;
            }
        }
        tools.KillJobs();
        EscWatch.Stop();
        gate.Deactivate();
        return 0;
    }
}
