using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace CockpitLocal;

/// <summary>
/// Told when a background job starts and, exactly once, when it ends; the notice carries job_id,
/// state, exit_code or reason, log_tail and elapsed_seconds.
/// </summary>
internal interface IJobTracker
{
    void Started(string jobId, int pid, DateTime startUtc);
    void Ended(JsonObject notice);
}

/// <summary>
/// run_command and background jobs. Commands run in PowerShell on every platform, and the exit
/// code reported is the command's own.
/// </summary>
internal sealed partial class FileTools
{
    /// A command still running at this limit is not killed: it goes on as a background job.
    internal static TimeSpan RunLimit = TimeSpan.FromSeconds(85);
    internal IJobTracker? Tracker { get; set; }
    private readonly Dictionary<string, Job> jobs = new();

    private sealed class Job(string command, Process process)
    {
        internal readonly string Id = Guid.NewGuid().ToString("N")[..12], Command = command;
        internal readonly Process Process = process;
        internal readonly StringBuilder Out = new(), Error = new();
        internal readonly TaskCompletionSource Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal DateTime Started = DateTime.UtcNow;
        internal DateTime? Ended;
        internal string State = "running";
        internal string? Reason, Log, CwdFile;

        /// Output goes to memory until the job has a log file, then to the file.
        internal void Write(string? line, bool error)
        {
            if (line == null) return;
            lock (this) { if (Log != null) File.AppendAllText(Log, line + "\n"); else (error ? Error : Out).Append(line).Append('\n'); }
        }

        internal void MoveToLog(string log) { lock (this) { File.WriteAllText(log, Out.ToString() + Error); Log = log; } }
        internal string Text() { lock (this) return Log != null && File.Exists(Log) ? File.ReadAllText(Log) : Out.ToString(); }
    }

    /// <summary>
    /// The command runs inside try/finally so the folder it ended in can be written out even when
    /// it calls exit; a failing native command's code, or 1 for a failing cmdlet, becomes the
    /// shell's exit code.
    /// </summary>
    private static Job Launch(string command, string cwd, string? cwdFile = null, string? log = null)
    {
        var script = "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8; $global:LASTEXITCODE = 0\ntry {\n" + command + "\n$cockpitOk = $?\n} finally {"
            + (cwdFile == null ? "" : " (Get-Location).ProviderPath | Out-File -LiteralPath '" + cwdFile.Replace("'", "''") + "' -Encoding utf8")
            + " }\nif ($LASTEXITCODE) { exit $LASTEXITCODE } elseif (-not $cockpitOk) { exit 1 }";
        var start = new ProcessStartInfo(OperatingSystem.IsWindows() ? "powershell.exe" : "pwsh")
        {
            WorkingDirectory = cwd, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-Command", script }) start.ArgumentList.Add(argument);
        var job = new Job(command, new Process { StartInfo = start }) { CwdFile = cwdFile };
        if (log != null) job.MoveToLog(log);
        job.Process.OutputDataReceived += (_, e) => job.Write(e.Data, false);
        job.Process.ErrorDataReceived += (_, e) => job.Write(e.Data, true);
        job.Process.Start();
        job.Started = DateTime.UtcNow;
        // The agent's own standard input is the desktop app's channel, so the command gets none.
        job.Process.StandardInput.Close();
        job.Process.BeginOutputReadLine(); job.Process.BeginErrorReadLine();
        return job;
    }

    /// Lists the job and reports its end to the tracker once, off the status call's path.
    private void Watch(Job job)
    {
        var tracker = Tracker;
        lock (jobs) jobs[job.Id] = job;
        tracker?.Started(job.Id, job.Process.Id, job.Started);
        _ = Task.Run(async () =>
        {
            await job.Process.WaitForExitAsync();
            lock (job) { job.Ended ??= DateTime.UtcNow; if (job.State == "running") job.State = "exited"; }
            if (job.CwdFile != null) File.Delete(job.CwdFile);
            try { tracker?.Ended(Describe(job, 2000)); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            job.Done.TrySetResult();
        });
    }

    private static JsonObject Describe(Job job, int tail)
    {
        var log = job.Text();
        var result = new JsonObject
        {
            ["ok"] = true, ["job_id"] = job.Id, ["command"] = job.Command, ["state"] = job.State,
            ["elapsed_seconds"] = (int)((job.Ended ?? DateTime.UtcNow) - job.Started).TotalSeconds, ["log_tail"] = log.Length > tail ? log[^tail..] : log,
        };
        if (job.State == "exited") result["exit_code"] = job.Process.ExitCode;
        if (job.Reason != null) result["reason"] = job.Reason;
        return result;
    }

    private async Task<string> WorkingFolder(JsonObject args, CancellationToken ct)
    {
        var cwd = await Allowed(Str(args, "cwd") ?? roots().FirstOrDefault(), false, ct);
        return Directory.Exists(cwd) ? cwd : throw new DirectoryNotFoundException("没有这个文件夹：" + cwd);
    }

    private async Task<JsonObject> RunCommand(JsonObject args, CancellationToken ct)
    {
        var command = Str(args, "command") ?? throw new ArgumentException("缺少 command 参数");
        var cwd = await WorkingFolder(args, ct);
        if (!await confirm("运行命令", command + "\n位置：" + cwd, ct)) return Fail("用户没有允许运行这个命令");
        var job = Launch(command, cwd, Path.Combine(Path.GetTempPath(), "cockpit-cwd-" + Guid.NewGuid().ToString("N")));
        try
        {
            var exited = job.Process.WaitForExitAsync(ct);
            if (await Task.WhenAny(exited, Task.Delay(RunLimit, ct)) != exited)
            {
                ct.ThrowIfCancellationRequested();
                string soFar;
                lock (job) soFar = job.Out.ToString();
                Directory.CreateDirectory(jobsDirectory);
                job.MoveToLog(Path.Combine(jobsDirectory, job.Id + ".log"));
                Watch(job);
                return new() { ["ok"] = true, ["moved_to_background"] = true, ["job_id"] = job.Id, ["stdout_so_far"] = soFar };
            }
            await exited;
            var cwdAfter = File.Exists(job.CwdFile) ? Canonical(File.ReadAllText(job.CwdFile!).Trim()) : null;
            File.Delete(job.CwdFile!);
            lock (job) return new()
            {
                ["ok"] = job.Process.ExitCode == 0, ["exit_code"] = job.Process.ExitCode,
                ["stdout"] = job.Out.ToString(), ["stderr"] = job.Error.ToString(), ["cwd_after"] = cwdAfter,
            };
        }
        catch (OperationCanceledException) { job.Process.Kill(true); throw; }
    }

    private async Task<JsonObject> StartJob(JsonObject args, CancellationToken ct)
    {
        var command = Str(args, "command") ?? throw new ArgumentException("缺少 command 参数");
        var cwd = await WorkingFolder(args, ct);
        if (!await (eachTime ?? confirm)("启动后台任务", command + "\n位置：" + cwd, ct)) return Fail("用户没有允许启动这个后台任务");
        lock (jobs) if (jobs.Values.Count(job => job.State == "running") >= 3) return Fail("最多同时运行 3 个后台任务；请等一个结束或先停止一个");
        Directory.CreateDirectory(jobsDirectory);
        var started = Launch(command, cwd, log: Path.Combine(jobsDirectory, Guid.NewGuid().ToString("N") + ".log"));
        Watch(started);
        return new() { ["ok"] = true, ["job_id"] = started.Id };
    }

    private Job? Find(JsonObject args)
    {
        lock (jobs) return Str(args, "job_id") is string id && jobs.TryGetValue(id, out var job) ? job : null;
    }

    private async Task<JsonObject> JobStatus(JsonObject args, CancellationToken ct)
    {
        if (args["job_id"] == null) lock (jobs) return new() { ["ok"] = true, ["jobs"] = new JsonArray(jobs.Values.Select(job => (JsonNode)Describe(job, 500)).ToArray()) };
        if (Find(args) is not Job job) return Fail("没有这个后台任务：" + Str(args, "job_id"));
        if (Int(args, "wait_seconds") is int wait && wait > 0)
            try { await job.Done.Task.WaitAsync(TimeSpan.FromSeconds(Math.Min(wait, 600)), ct); } catch (TimeoutException) { }
        var chars = Math.Max(1, Int(args, "tail_chars") ?? 4000);
        var result = Describe(job, chars);
        if (Int(args, "offset") is int offset)
        {
            var log = job.Text();
            var from = Math.Clamp(offset, 0, log.Length);
            var page = log.Substring(from, Math.Min(chars, log.Length - from));
            result["log"] = page; result["next_offset"] = (long)(from + page.Length);
        }
        return result;
    }

    private static void Stop(Job job, string reason)
    {
        lock (job) { if (job.State != "running") return; job.State = "stopped"; job.Reason = reason; job.Ended = DateTime.UtcNow; }
        try { job.Process.Kill(true); } catch (InvalidOperationException) { }
    }

    private JsonObject StopJob(JsonObject args)
    {
        if (Find(args) is not Job job) return Fail("没有这个后台任务：" + Str(args, "job_id"));
        Stop(job, "stop_job");
        return Describe(job, 4000);
    }

    /// The session's end: every running job is stopped with reason "disconnect" and stays listed;
    /// waits a little for their end notices to be recorded.
    internal void KillJobs()
    {
        Job[] running;
        lock (jobs) running = jobs.Values.Where(job => job.State == "running").ToArray();
        foreach (var job in running) Stop(job, "disconnect");
        Task.WhenAll(running.Select(job => job.Done.Task)).Wait(TimeSpan.FromSeconds(5));
    }
}
