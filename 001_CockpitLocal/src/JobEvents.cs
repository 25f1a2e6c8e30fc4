using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CockpitLocal;

/// <summary>
/// One account's job completion notices, kept on disk until the desktop app acknowledges them, and
/// the jobs still running, so that a later agent can stop what an earlier one left behind. The file
/// name is a hash of the account, like the approval policy's.
/// </summary>
internal sealed class JobEvents : IJobTracker
{
    private static readonly object Sync = new();
    private readonly string file;

    internal JobEvents(string store, string account) =>
        file = Path.Combine(store, "job-events-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account))) + ".json");

    /// Null where there is no file or it can't be read.
    private JsonObject? Load()
    {
        try { return JsonNode.Parse(File.ReadAllText(file)) as JsonObject; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return null; }
    }

    private void Update(Action<JsonArray, JsonArray, JsonObject> change)
    {
        lock (Sync)
        {
            var data = Load() ?? new JsonObject();
            JsonArray events = data["events"] as JsonArray ?? [], acked = data["acked"] as JsonArray ?? [];
            var running = data["running"] as JsonObject ?? new JsonObject();
            data.Clear();
            change(events, acked, running);
            data["version"] = 1; data["events"] = events; data["acked"] = acked; data["running"] = running;
            // Written to a temp file and moved over, so a reader never parses half a file.
            var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllText(temp, data.ToJsonString()); File.Move(temp, file, overwrite: true); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    public void Started(string jobId, int pid, DateTime startUtc) =>
        Update((_, _, running) => running[jobId] = new JsonObject { ["pid"] = pid, ["start"] = startUtc.ToString("O") });

    /// A job is stored once, however often its end is reported.
    public void Ended(JsonObject notice) => Update((events, acked, running) =>
    {
        var id = notice["job_id"]?.ToString() ?? "";
        running.Remove(id);
        if (!events.Concat(acked).Any(node => (node is JsonObject known ? known["job_id"] : node)?.ToString() == id)) events.Add(notice.DeepClone());
    });

    /// The notices not yet acknowledged; nothing is consumed.
    internal JsonArray? Take()
    {
        lock (Sync) return Load()?["events"] is JsonArray events ? new JsonArray(events.Select(node => node?.DeepClone()).ToArray()) : null;
    }

    internal void Ack(JsonArray ids) => Update((events, acked, _) =>
    {
        var done = ids.Select(id => id?.ToString()).ToHashSet();
        foreach (var notice in events.Where(notice => done.Contains(notice?["job_id"]?.ToString())).ToList()) { events.Remove(notice); acked.Add(notice!["job_id"]!.ToString()); }
    });

    /// <summary>
    /// Stops each job process an earlier agent recorded as running, but only while that pid still
    /// belongs to a process started at the recorded time; a reused pid is left alone.
    /// </summary>
    internal void CleanupOrphans() => Update((_, _, running) =>
    {
        foreach (var (_, job) in running)
            try
            {
                using var process = Process.GetProcessById(job!["pid"]!.GetValue<int>());
                if (Math.Abs((process.StartTime.ToUniversalTime() - DateTime.Parse(job["start"]!.ToString()).ToUniversalTime()).TotalSeconds) < 2) process.Kill(true);
            }
            catch (Exception error) when (error is ArgumentException or InvalidOperationException or FormatException or System.ComponentModel.Win32Exception) { }
        running.Clear();
    });
}
