using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace CockpitLocal;

/// <summary>
/// A risky local action is blocked on a one-shot id until the front end replies.
/// Replies are bound to one live connection and one account. Deactivation,
/// cancellation, and the local timeout remove the pending dialog entry before
/// its TaskCompletionSource can resolve.
/// </summary>
internal sealed class ApprovalGate
{
    private readonly Func<JsonObject, Task> emit;
    private readonly object sync = new();
    private readonly Dictionary<string, Pending> pending = new();
    private readonly TimeSpan timeout;
    private string user = "";
    private bool allowAll;
    // Remembered answer for every-time requests. It is kept apart from
    // allowAll, has exactly the same account/connection scope and never
    // upgrades it.
    private bool allowJobs;
    // Revocation, disconnect, and reconnect each advance the generation so a
    // TaskCompletionSource captured before the state change cannot resolve.
    private long generation, activation;
    private readonly string storage;

    public ApprovalGate(string storage, Func<JsonObject, Task> emit, TimeSpan? requestTimeout = null)
    {
        this.storage = storage;
        this.emit = emit;
        timeout = requestTimeout ?? TimeSpan.FromSeconds(70);
    }

    /// Policy is scoped by account; the file name is a hash of the identity.
    private string PolicyFile(string identity) => Path.Combine(storage,
        "approval-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))) + ".json");

    private void Save()
    {
        var file = PolicyFile(user);
        // The policy is written to a uniquely named temp file and then moved over the target, so a
        // reader never parses a half-written policy. If the write or move throws, the finally
        // block deletes the leftover temp file.
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, new JsonObject { ["version"] = 1, ["allow_all"] = allowAll, ["allow_jobs"] = allowJobs }.ToJsonString());
            File.Move(temp, file, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private void CancelPending()
    {
        // A connection change must invalidate every question received on that
        // socket. All waiters wake as ordinary denied replies.
        foreach (var item in pending.Values) item.Result.TrySetResult(0);
        pending.Clear();
    }

    /// Load this account's saved "allow automatically" flags only once the
    /// user's admission has succeeded.
    /// Returns a monotonic generation copied by the caller before an asynchronous
    /// admission. A stale caller may not deactivate the newer session.
    internal long Activate(string identity)
    {
        lock (sync)
        {
            // Both counters advance before pending entries are cancelled, so any Reply racing this
            // call sees a mismatched generation.
            activation++;
            generation++;
            CancelPending();
            user = identity;
            allowAll = allowJobs = false;
            // An empty identity means no active account: nothing is loaded and every check stays
            // false.
            if (user.Length == 0) return activation;
            try
            {
                var policy = JsonNode.Parse(File.ReadAllText(PolicyFile(user)));
                // Both flags require version 1. Any missing file, parse error or type mismatch is
                // swallowed by the catch and leaves both flags false.
                allowAll = policy?["version"]?.GetValue<int>() == 1 && (policy?["allow_all"]?.GetValue<bool>() ?? false);
                allowJobs = policy?["version"]?.GetValue<int>() == 1 && (policy?["allow_jobs"]?.GetValue<bool>() ?? false);
            }
            catch { }
            return activation;
        }
    }

    /// Logout or process replacement leaves no account active. A new session
    /// starts from persisted consent only.
    /// Deactivate only the caller's admission. A newer Activate already
    /// replaced the identity and generation; an older async cleanup must not
    /// cancel that session.
    internal void Deactivate(long? expectedActivation = null)
    {
        lock (sync)
        {
            // A caller holding an older activation number returns without touching a newer
            // session's user, flags or pending dialogs.
            if (expectedActivation is long expected && expected != activation) return;
            activation++;
            generation++;
            CancelPending();
            user = "";
            allowAll = allowJobs = false;
        }
    }

    internal bool IsAllowed(string identity)
    {
        // The length test keeps an empty identity from ever matching the empty user of a
        // deactivated gate.
        lock (sync) return user.Length > 0 && user == identity && allowAll;
    }

    internal bool IsJobsAllowed(string identity)
    {
        lock (sync) return user.Length > 0 && user == identity && allowJobs;
    }

    internal bool Revoke(string identity)
    {
        lock (sync)
        {
            if (user.Length == 0 || user != identity) return false;
            allowAll = allowJobs = false;
            // Revocation keeps the same account but invalidates its open dialogs, so an "all"
            // answer already on its way cannot restore the grant.
            generation++;
            CancelPending();
            // Persisting false for both flags means a later Activate of this account on any gate
            // also starts without grants.
            Save();
            return true;
        }
    }

    internal bool Reply(string id, bool allowed, bool all)
    {
        lock (sync)
        {
            // A reply is accepted only for an entry created under the current generation while an
            // account is active. An id from before a Revoke, Activate or Deactivate is refused
            // even if it reaches here.
            if (!pending.TryGetValue(id, out var request)
                || request.Generation != generation || user.Length == 0)
                return false;
            // Cancellation, an earlier completion or a passed deadline all reject the reply. An
            // answer that arrives after the waiter gave up therefore cannot save an "all" grant.
            bool expired = request.Token.IsCancellationRequested
                || request.Result.Task.IsCompleted
                || Environment.TickCount64 >= request.Deadline;
            if (expired) return false;
            if (request.Folder)
            {
                // reply(true,true): allow all files in this authorized
                // directory; nothing is written to the account policy.
                request.Result.TrySetResult(!allowed ? 0 : all ? 2 : 1);
                return true;
            }
            if (request.Control)
            {
                // Remote desktop control is never persisted under an account.
                request.Result.TrySetResult(!allowed ? 0 : all ? 2 : 1);
                return true;
            }
            if (allowed && all)
            {
                // An "all" answer to an every-time request stores only allowJobs, and any other
                // request stores only allowAll.
                if (request.Always) allowJobs = true;
                else allowAll = true;
                Save();
            }
            // An "all" reply to a plain request still resolves to 1. The grant lives only in the
            // saved flags.
            request.Result.TrySetResult(allowed ? 1 : 0);
            return true;
        }
    }

    /// Ask the user and wait for a decision bound to this task.
    /// true = allowed; denial, timeout and deactivation give false.
    internal async Task<bool> Request(string title, string detail, CancellationToken ct)
        => await Ask(title, detail, null, ct) > 0;

    /// Prompts even under the account-wide grant; only a remembered
    /// every-time answer skips the dialog.
    internal async Task<bool> RequestEachTime(string title, string detail, CancellationToken ct)
        => await Ask(title, detail, null, ct, always: true) > 0;

    /// Three-state dialog for one authorized directory. Its accompanying
    /// wildcard folder grant is kept only in this Agent process.
    /// 0 = deny, 1 = allow one time, 2 = allow all for this directory.
    internal Task<int> RequestFolder(string folder, string detail, CancellationToken ct)
        => Ask("允许 AI 访问未授权的文件夹？", detail, folder, ct);

    internal Task<int> RequestControl(string detail, CancellationToken ct)
        => Ask("允许 AI 操作这台电脑？", detail, null, ct, control: true);

    private async Task<int> Ask(string title, string detail, string? folder, CancellationToken ct,
        bool always = false, bool control = false)
    {
        var id = Guid.NewGuid().ToString("N");
        Pending request;
        lock (sync)
        {
            if (user.Length == 0) return 0;
            // A token that is already cancelled is checked before the remembered grant, so a prior
            // approval never answers a cancelled request.
            if (ct.IsCancellationRequested) return 0;
            // This is the only path that skips the dialog. Folder and control questions always
            // prompt. Every-time requests consult only allowJobs, and other requests consult only
            // allowAll, so neither grant implies the other.
            if (folder == null && !control && (always ? allowJobs : allowAll)) return 1;
            // Continuations run asynchronously because Reply, CancelPending and Revoke complete
            // this source while holding sync. Inline continuations would run the awaiting caller's
            // code inside that lock.
            var result = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The deadline is in TickCount64 milliseconds. With the default 70 s timeout, a
            // request made at tick 1,000,000 expires at tick 1,070,000.
            request = new Pending(generation, ct, Environment.TickCount64 + (long)timeout.TotalMilliseconds,
                folder != null, always, result, control);
            pending[id] = request;
        }
        try
        {
            await emit(new JsonObject
            {
                ["type"] = "approval", ["id"] = id, ["kind"] = folder == null ? (always ? "always" : control ? "control" : "action") : "folder",
                ["title"] = title, ["detail"] = detail, ["account_scope"] = folder == null && !control, ["folder_wildcard_scope"] = folder != null,
            });
            // A timeout returns 0 through the catch below. Cancellation is not caught, so the
            // caller sees OperationCanceledException.
            return await request.Result.Task.WaitAsync(timeout, ct);
        }
        catch (TimeoutException) { return 0; }
        finally
        {
            // The entry is removed on every exit path, so a reply that arrives later for this id
            // finds nothing and returns false.
            lock (sync) pending.Remove(id);
        }
    }

    private sealed record Pending(long Generation, CancellationToken Token, long Deadline, bool Folder, bool Always, TaskCompletionSource<int> Result, bool Control = false);
}

internal static class ApprovalTests
{
    internal static async Task<int> Run(string directory)
    {
        int checks = 0;
        // The exception text carries the number of checks that passed before the failure.
        void Assert(bool value) { if (!value) throw new Exception("approval assertion " + checks); checks++; }
        int prompts = 0;
        string? lastKind = null;
        var requests = Channel.CreateUnbounded<string>();
        Task Record(JsonObject message)
        {
            if (message["type"]?.GetValue<string>() == "approval")
            {
                prompts++;
                lastKind = message["kind"]?.GetValue<string>();
                requests.Writer.TryWrite(message["id"]!.GetValue<string>());
            }
            return Task.CompletedTask;
        }
        ApprovalGate gate = new(directory, Record);
        // The 3 s limit makes a missing prompt fail the test instead of hanging it.
        async Task<string> Next() => await requests.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(3));

        long firstActivation = gate.Activate("fixture-a");
        var task = gate.Request("command", "echo fixture", CancellationToken.None);
        var id = await Next();
        Assert(!gate.Reply("unknown-id", allowed: true, all: true));
        Assert(gate.Reply(id, allowed: false, all: true));
        Assert(!await task && !gate.IsAllowed("fixture-a"));

        task = gate.Request("command", "echo once", CancellationToken.None);
        id = await Next(); Assert(gate.Reply(id, allowed: true, all: false));
        Assert(await task && !gate.IsAllowed("fixture-a"));

        task = gate.Request("command", "echo all", CancellationToken.None);
        id = await Next(); Assert(gate.Reply(id, allowed: true, all: true));
        Assert(await task && gate.IsAllowed("fixture-a"));

        int before = prompts;
        Assert(await gate.Request("write", "fixture file", CancellationToken.None) && prompts == before);
        Assert(!gate.IsAllowed("fixture-b"));

        Assert(!gate.Revoke("fixture-b") && gate.IsAllowed("fixture-a"));

        // A new gate represents an Agent process or connection. Persistence is
        // account-specific and the next admission restores only the saved flag.
        ApprovalGate restarted = new(directory, Record);
        restarted.Activate("fixture-a");
        bool persisted = restarted.IsAllowed("fixture-a");
        // With the restored grant this returns true without emitting a prompt.
        if (persisted) persisted = await restarted.Request("command", "restart", CancellationToken.None);
        Assert(persisted);

        gate.Activate("fixture-b");
        Assert(!gate.IsAllowed("fixture-b"));
        // A stale generation from failed login A cannot deactivate session B.
        gate.Deactivate(firstActivation);
        task = gate.Request("command", "other user", CancellationToken.None);
        id = await Next(); gate.Reply(id, allowed: false, all: false);
        Assert(!await task);

        // Deactivation and re-admission may race with a pre-admission task.
        task = gate.Request("command", "old dialog", CancellationToken.None);
        id = await Next();
        gate.Deactivate();
        gate.Activate("fixture-c");
        // Deactivate already removed the id and advanced the generation, so the reply is refused
        // and the waiter gets 0.
        bool oldReject = !gate.Reply(id, allowed: true, all: true) && !await task;
        Assert(oldReject && !gate.IsAllowed("fixture-c"));

        // Login then immediately revoke.
        gate.Activate("fixture-a");
        Assert(gate.IsAllowed("fixture-a"));
        Assert(gate.Revoke("fixture-a") && !gate.IsAllowed("fixture-a"));
        restarted.Activate("fixture-a");
        Assert(!restarted.IsAllowed("fixture-a"));

        // A cancelled request cannot persist the account preference.
        using (CancellationTokenSource cancel = new())
        {
            task = gate.Request("command", "cancelled", cancel.Token);
            id = await Next(); cancel.Cancel();
            Assert(!gate.Reply(id, allowed: true, all: true));
            // The cancelled wait surfaces as OperationCanceledException rather than as false.
            try { await task; } catch (OperationCanceledException) { }
            Assert(!gate.IsAllowed("fixture-a"));
        }

        // With a 40 ms timeout, the wait ends before the reply below, which shows that a late
        // "all" cannot persist.
        ApprovalGate timed = new(directory, Record, TimeSpan.FromMilliseconds(40));
        timed.Activate("fixture-a");
        task = timed.Request("command", "expired", CancellationToken.None);
        id = await Next(); Assert(!await task && !timed.Reply(id, true, true) && !timed.IsAllowed("fixture-a"));

        task = gate.Request("command", "enable fixture", CancellationToken.None);
        id = await Next(); gate.Reply(id, allowed: true, all: true);
        Assert(await task);

        // An account-scoped approval lets FileTools.Execute act inside the
        // consented directory without prompting. Outside paths fail without
        // effects.
        string root = Path.Combine(directory, "consented");
        Directory.CreateDirectory(root);
        FileTools tools = new(() => [root], gate.Request, null, null, null);
        before = prompts;
        var written = await tools.Execute("write_file", new JsonObject { ["path"] = Path.Combine(root, "sample.txt"), ["content"] = "allowed fixture" }, CancellationToken.None);
        Assert(written["ok"]!.GetValue<bool>() && prompts == before);
        var command = await tools.Execute("run_command", new JsonObject { ["cwd"] = root, ["command"] = "echo approval-command-fixture" }, CancellationToken.None);
        Assert(command["ok"]!.GetValue<bool>() && command["stdout"]!.GetValue<string>().Contains("approval-command-fixture") && prompts == before);
        var denied = await tools.Execute("write_file", new JsonObject { ["path"] = Path.Combine(directory, "outside.txt"), ["content"] = "outside" }, CancellationToken.None);
        Assert(!denied["ok"]!.GetValue<bool>() && !File.Exists(Path.Combine(directory, "outside.txt")));

        // Earlier account approval cannot bypass cancellation of a later
        // command.
        using (CancellationTokenSource cancel = new())
        {
            cancel.Cancel();
            bool cancelled = await gate.Request("command", "cancelled while allowed", cancel.Token);
            Assert(!cancelled);
        }
        Assert(gate.IsAllowed("fixture-a"));

        // Folder questions always prompt, answer in three states and never
        // change the account policy.
        before = prompts;
        var folder = gate.RequestFolder(root, "fixture folder", CancellationToken.None);
        id = await Next();
        Assert(prompts == before + 1 && gate.Reply(id, allowed: true, all: true));
        Assert(await folder == 2);
        folder = gate.RequestFolder(root, "fixture folder", CancellationToken.None);
        id = await Next(); gate.Reply(id, allowed: true, all: false);
        Assert(await folder == 1);
        folder = gate.RequestFolder(root, "fixture folder", CancellationToken.None);
        id = await Next(); gate.Reply(id, allowed: false, all: false);
        Assert(await folder == 0);

        gate.Revoke("fixture-a");
        Assert(!gate.IsAllowed("fixture-a"));
        folder = gate.RequestFolder(root, "fixture folder", CancellationToken.None);
        id = await Next(); gate.Reply(id, allowed: true, all: true);
        // An "all" answer to a folder question returns 2 but leaves the account grant revoked.
        Assert(await folder == 2 && !gate.IsAllowed("fixture-a"));

        before = prompts;
        task = gate.Request("command", "after revoke", CancellationToken.None);
        id = await Next(); gate.Reply(id, allowed: false, all: false);
        Assert(!await task && prompts == before + 1);

        task = gate.Request("command", "re-enable", CancellationToken.None);
        id = await Next(); gate.Reply(id, allowed: true, all: true);
        Assert(await task && gate.IsAllowed("fixture-a"));

        // Every-time requests prompt even under the account-wide grant.
        before = prompts;
        var each = gate.RequestEachTime("job", "fixture job", CancellationToken.None);
        id = await Next();
        Assert(prompts == before + 1 && lastKind == "always");
        gate.Reply(id, allowed: true, all: false);
        Assert(await each);
        each = gate.RequestEachTime("job", "deny", CancellationToken.None);
        id = await Next(); gate.Reply(id, allowed: false, all: false);
        Assert(!await each);

        // Remembering an every-time answer does not grant other actions.
        gate.Revoke("fixture-a");
        Assert(!gate.IsJobsAllowed("fixture-a"));
        each = gate.RequestEachTime("job", "all reply", CancellationToken.None);
        id = await Next(); gate.Reply(id, allowed: true, all: true);
        Assert(await each && !gate.IsAllowed("fixture-a") && gate.IsJobsAllowed("fixture-a"));
        before = prompts;
        Assert(await gate.RequestEachTime("job", "remembered", CancellationToken.None) && prompts == before);
        task = gate.Request("command", "jobs only", CancellationToken.None);
        id = await Next();
        // The remembered jobs answer does not cover a plain request, so it prompts again.
        Assert(prompts == before + 1);
        gate.Reply(id, allowed: false, all: false);
        Assert(!await task);

        // The remembered answer is persisted per account.
        ApprovalGate again = new(directory, Record);
        again.Activate("fixture-a");
        Assert(again.IsJobsAllowed("fixture-a") && !again.IsAllowed("fixture-a"));
        again.Activate("fixture-b");
        Assert(!again.IsJobsAllowed("fixture-b"));
        before = prompts;
        each = again.RequestEachTime("job", "other account", CancellationToken.None);
        id = await Next();
        Assert(prompts == before + 1);
        again.Reply(id, allowed: false, all: false);
        Assert(!await each);

        Assert(gate.Revoke("fixture-a") && !gate.IsJobsAllowed("fixture-a"));
        again.Activate("fixture-a");
        Assert(!again.IsJobsAllowed("fixture-a"));
        each = gate.RequestEachTime("job", "after revoke", CancellationToken.None);
        id = await Next(); gate.Reply(id, allowed: true, all: false);
        // Revocation persisted false, so a fresh gate for the same account also reports no jobs
        // grant.
        Assert(await each && !gate.IsJobsAllowed("fixture-a"));

        // Without an active account every request is denied.
        gate.Deactivate();
        bool disconnectedDenies = !gate.IsAllowed("fixture-a");
        if (disconnectedDenies) disconnectedDenies = !await gate.Request("command", "disconnected", CancellationToken.None);
        Assert(disconnectedDenies);
        return checks;
    }
}
