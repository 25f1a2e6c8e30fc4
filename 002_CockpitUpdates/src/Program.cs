/*
 * Runs an updater whose mode is picked by its arguments: prepare prints a JSON result from the
 * engine, handoff checks the target and the pending package and then starts a copy of itself in
 * install mode, and install verifies, extracts and swaps the application directory. Handoff and
 * install talk over standard output: the install child prints INSTALL_READY after extraction, and
 * the parent repeats it only after reading that exact line. Every exception that reaches Main ends
 * as one JSON error line and exit code 1. The download helpers resume a file across several URLs,
 * with byte limits and stall timeouts.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text.Json.Nodes;
using CockpitUpdates;

internal class Program
{
    private static async Task Main(string[] args)
    {
        try
        {
            // The public key text comes from an embedded resource; if the resource is missing, the
            // StreamReader constructor throws on null, and that error takes the JSON error path
            // below.
            using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Cockpit.Updater.release-public.pem");
            using var reader = new StreamReader(resource!);
            string key = reader.ReadToEnd();
            var engine = new Engine(Engine.DefaultRoot, key, "win-x64");
            // Accepted forms are "prepare <arg>" and "handoff|install <target> <current version>
            // <process id>"; any other shape throws ArgumentException and is reported as an error.
            if (args.Length == 2 && args[0] == "prepare")
            {
                Console.WriteLine((await engine.Prepare(args[1])).ToJsonString());
            }
            else if (args.Length == 4 && args[0] == "handoff")
            {
                // Both checks run in the parent first, so a blocked install is reported before any
                // copy of the updater is started.
                Engine.ValidateTarget(args[1]);
                engine.ReadPendingChecked(args[2]);
                // The child runs from its own copy of the current executable, placed in a fresh
                // runners subdirectory of Root, and that subdirectory is its working directory.
                string directory = Path.Combine(engine.Root, "runners", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(directory);
                string copy = Path.Combine(directory, Path.GetFileName(Environment.ProcessPath)!); File.Copy(Environment.ProcessPath!, copy);
                var startup = new ProcessStartInfo(copy) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
                // The child gets "install" plus the original target, current version and process
                // id, which matches the four-argument install branch below.
                foreach (string value in new[] { "install", args[1], args[2], args[3] }) startup.ArgumentList.Add(value);
                using var next = Process.Start(startup)!; using var watch = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                // The installer has 60 seconds to print its first line; silence stops it and
                // becomes an installer-timeout block.
                string? signal; try { signal = await next.StandardOutput.ReadLineAsync(watch.Token); } catch (OperationCanceledException error) { next.Kill(true); await next.WaitForExitAsync(); throw new UpdateBlockedException("installer-timeout", "Installer did not respond", error); }
                // A first line other than INSTALL_READY blocks the update. If that line is JSON
                // with a string reason, such as the child's own error output with reason "busy",
                // that reason is reused; otherwise the reason is installer-not-ready. A null line,
                // meaning the child closed its output, becomes an empty string; its parse failure
                // is swallowed like any other.
                if (signal != "INSTALL_READY") { string? reason = null; try { reason = JsonNode.Parse(signal ?? "")?["reason"]?.GetValue<string>(); } catch { } throw new UpdateBlockedException(reason ?? "installer-not-ready", "Installer not ready"); }
                // The parent prints the signal only after the child confirmed it, which passes
                // readiness up to whatever launched the handoff.
                Console.WriteLine("INSTALL_READY");
            }
            else if (args.Length == 4 && args[0] == "install")
            {
                // args[3] is the process id that Install waits on before it replaces any files.
                try { await engine.Install(args[1], args[2], int.Parse(args[3])); }
                catch
                {
                    // When installing fails and the watched process has already exited, the app
                    // already in the target is started again so it is not left closed.
                    // GetProcessById throws ArgumentException for an unknown id, which counts as
                    // exited. The error is still rethrown so Main prints the JSON result.
                    bool exited;
                    try { using var observed = Process.GetProcessById(int.Parse(args[3])); exited = observed.HasExited; }
                    catch (ArgumentException) { exited = true; }
                    if (exited && File.Exists(Engine.Executable(args[1]))) Process.Start(new ProcessStartInfo(Engine.Executable(args[1])) { UseShellExecute = false });
                    throw;
                }
            }
            else throw new ArgumentException();
        }
        catch (Exception error)
        {
            var result = new JsonObject { ["status"] = "error" };
            // For a blocked error, the reported type is that of its inner exception when one
            // exists. An installer timeout therefore reports the cancellation exception type, not
            // UpdateBlockedException.
            result["error"] = (error is UpdateBlockedException ? error.InnerException ?? error : error).GetType().Name;
            // Only blocked errors and unwrapped UnauthorizedAccessException produce a reason
            // field; other errors carry just status and error type.
            if (error is UpdateBlockedException blocked) result["reason"] = blocked.Reason; else if (error is UnauthorizedAccessException) result["reason"] = "not-writable";
            Console.WriteLine(result.ToJsonString());
            Environment.ExitCode = 1;
        }
    }
}

namespace CockpitUpdates
{
    internal sealed partial class Engine
    {
        /// <summary>
        /// key holds the PEM text and platform the platform string; both are passed to
        /// Packages.Read when the pending manifest is checked.
        /// </summary>
        private readonly string key, platform;
        internal string Root { get; }

        internal Engine(string root, string publicKey, string targetPlatform)
        {
            // Root is made absolute and created here, so the lock, progress and result paths built
            // from it point into an existing directory.
            Root = Path.GetFullPath(root); key = publicKey; platform = targetPlatform;
            Directory.CreateDirectory(Root);
        }

        internal static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galvaria", "CockpitCustomer", "Updates");
        internal string Pending => Path.Combine(Root, "pending");
        internal static HttpClient Client()
        {
            // Redirects are not followed, so a 3xx response fails EnsureSuccessStatusCode in the
            // download helpers.
            var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(8) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("CockpitCustomer/1.2.0"); return client;
        }

        /// <summary>
        /// Streams one GET into target under a hard byte limit. An advertised Content-Length above
        /// the limit is rejected before reading. The running total is checked after each 64 KiB
        /// read, which catches bodies with no length or a wrong one. On failure the partly written
        /// file is left in place.
        /// </summary>
        internal static async Task Download(HttpClient client, string url, string target, long limit, CancellationToken ct,
            Action<long>? progress = null)
        {
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct); response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("Response too large");
            await using var input = await response.Content.ReadAsStreamAsync(ct); await using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[64 * 1024]; long total = 0; int count;
            while ((count = await input.ReadAsync(buffer, ct)) > 0)
            {
                total += count; if (total > limit) throw new InvalidDataException("Response too large");
                await output.WriteAsync(buffer.AsMemory(0, count), ct);
                progress?.Invoke(total);
            }
        }

        internal string ProgressFile => Path.Combine(Root, "download-progress");
        internal static void WriteProgress(string file, string version, long received, long total)
        {
            // Replaces the file with a single "version received total" line. The share flags let a
            // reader keep it open, and errors are swallowed so progress reporting cannot break a
            // download.
            try { using var stream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete); using var writer = new StreamWriter(stream); writer.Write($"{version} {received} {total}"); }
            catch { }
        }

        /// <summary>
        /// Writes 0 at once, then writes at most once per 400 ms, except that a value reaching
        /// total is always written. For example, with reads every 100 ms, writes happen at about
        /// 400 ms, 800 ms and so on, plus a final write at completion.
        /// </summary>
        internal static Action<long> Throttled(string file, string version, long total)
        {
            var clock = Stopwatch.StartNew(); WriteProgress(file, version, 0, total);
            return received =>
            {
                if (received >= total || clock.ElapsedMilliseconds >= 400) { clock.Restart(); WriteProgress(file, version, received, total); }
            };
        }

        /// <summary>
        /// Deletes top-level files in Root that start with partial- or mirror-bad-, unless their
        /// bare file name is in keep, and deletes every download-* subdirectory recursively. Delete
        /// errors are ignored so cleanup cannot fail the caller.
        /// </summary>
        private void CleanStale(params string[] keep)
        {
            foreach (string file in Directory.EnumerateFiles(Root))
            {
                string name = Path.GetFileName(file);
                if ((name.StartsWith("partial-", StringComparison.Ordinal) || name.StartsWith("mirror-bad-", StringComparison.Ordinal)) && !keep.Contains(name)) try { File.Delete(file); } catch { }
            }
            foreach (string directory in Directory.EnumerateDirectories(Root, "download-*")) try { Directory.Delete(directory, true); } catch { }
        }

        /// <summary>
        /// In each round, tries every URL in order; each attempt resumes from the bytes target
        /// already holds. It returns as soon as one DownloadOnce reports a complete file. Budget
        /// limits the whole call, and stall limits each header wait and each read. Network, IO,
        /// data and cancellation errors are remembered and the next URL is tried; any other error
        /// propagates.
        /// </summary>
        internal static async Task DownloadResumable(HttpClient client, string[] urls, string target, long total,
            Action<long>? progress, TimeSpan budget, TimeSpan stall)
        {
            using var deadline = new CancellationTokenSource(budget);
            Exception? last = null; int idle = 0;
            while (true)
            {
                long before = File.Exists(target) ? new FileInfo(target).Length : 0;
                foreach (string url in urls)
                {
                    if (deadline.IsCancellationRequested) break;
                    try { if (await DownloadOnce(client, url, target, total, progress, stall, deadline.Token)) return; }
                    catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException or OperationCanceledException)
                    { last = error; }
                }
                // When the budget runs out, the last remembered error becomes the inner exception
                // of "Download incomplete".
                if (deadline.IsCancellationRequested) throw new IOException("Download incomplete", last);
                long now = File.Exists(target) ? new FileInfo(target).Length : 0;
                // idle counts rounds in a row in which the file did not grow. A round that made
                // progress retries at once; rounds without progress wait 2, 5, 10 and then 20
                // seconds. For example, two rounds without progress followed by growth give waits
                // of 2 s and 5 s, then no wait.
                idle = now > before ? 0 : idle + 1;
                if (idle > 0) try { await Task.Delay(TimeSpan.FromSeconds(idle == 1 ? 2 : idle == 2 ? 5 : idle == 3 ? 10 : 20), deadline.Token); }
                catch (OperationCanceledException) { throw new IOException("Download incomplete", last); }
            }
        }

        /// <summary>
        /// Returns true only when target ends at exactly total bytes. A file already longer than
        /// total is discarded, and one equal to total counts as done without any request.
        /// </summary>
        internal static async Task<bool> DownloadOnce(HttpClient client, string url, string target, long total,
            Action<long>? progress, TimeSpan stall, CancellationToken ct)
        {
            long have = File.Exists(target) ? new FileInfo(target).Length : 0;
            if (have > total) { File.Delete(target); have = 0; }
            if (have == total) return true;
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // With have=1000 and total=5000 this sends "bytes=1000-" and requires a 206 response
            // with Content-Range "bytes 1000-4999/5000".
            if (have > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
            using var headers = CancellationTokenSource.CreateLinkedTokenSource(ct); headers.CancelAfter(stall);
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headers.Token);
            // A 416 response means the server cannot serve from this offset, so the file is
            // deleted and the next attempt starts from zero.
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) { File.Delete(target); throw new InvalidDataException("Range not satisfiable"); }
            response.EnsureSuccessStatusCode();
            long offset;
            if (response.StatusCode == HttpStatusCode.PartialContent)
            {
                var range = response.Content.Headers.ContentRange;
                if (range?.From != have || range.Length != total || range.To != total - 1) throw new InvalidDataException("Unexpected content range");
                offset = have;
            }
            else { if (response.Content.Headers.ContentLength is long length && length != total) throw new InvalidDataException("Unexpected package length"); offset = 0; }
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            await using var output = new FileStream(target, offset == 0 ? FileMode.Create : FileMode.Open, FileAccess.Write, FileShare.None);
            // Truncating to offset drops any bytes past the resume point before appending.
            output.SetLength(offset); output.Seek(offset, SeekOrigin.Begin);
            var buffer = new byte[64 * 1024]; long received = offset; progress?.Invoke(received);
            while (true)
            {
                int count;
                // Each read gets a fresh stall timer linked to the overall token. A slow transfer
                // that keeps moving continues, while a single read that waits longer than stall is
                // canceled.
                using (var read = CancellationTokenSource.CreateLinkedTokenSource(ct)) { read.CancelAfter(stall); count = await input.ReadAsync(buffer, read.Token); }
                if (count == 0) break;
                received += count; if (received > total) throw new InvalidDataException("Response too large");
                await output.WriteAsync(buffer.AsMemory(0, count), ct); progress?.Invoke(received);
            }
            await output.FlushAsync(ct);
            // A body that ends short returns false and keeps its bytes, so the next attempt
            // resumes from them.
            return received == total;
        }

        private static JsonObject Ready(Release r) => new() { ["status"] = "ready", ["version"] = r.Version, ["notes"] = r.Notes };

        internal Release ReadPending(string current)
        {
            string file = Path.Combine(Pending, "manifest.json");
            // The manifest is parsed and checked against the engine's key and platform before any
            // version logic runs.
            var pending = Packages.Read(File.ReadAllBytes(file), key, platform);

            // Equal versions are refused as well, so only a strictly newer release passes.
            if (Packages.VersionOf(pending.Version) <= Packages.VersionOf(current)) throw new InvalidDataException("Refusing downgrade");
            Packages.VerifyZip(Path.Combine(Pending, "package.zip"), pending);
            return pending;
        }

        internal Release ReadPendingChecked(string current)
        {
            // Any failure other than an already blocked one becomes package-invalid. The original
            // error is kept as the inner exception, so Main reports its type.
            try { return ReadPending(current); }
            catch (Exception error) when (error is not UpdateBlockedException) { throw new UpdateBlockedException("package-invalid", "Pending update failed verification", error); }
        }

        internal static string Executable(string target) => Path.Combine(target, "Cockpit.exe");

        internal static bool Translocated(string target) => false;

        internal static void ValidateTarget(string target)
        {
            // The target must be an absolute, existing directory that contains Cockpit.exe.
            if (!Path.IsPathFullyQualified(target) || !Directory.Exists(target) || !File.Exists(Executable(target))) throw new UpdateBlockedException("invalid-app", "Invalid installed application");
            var directory = new DirectoryInfo(target);
            // Rejects the target if it or any ancestor up to the drive root is a link or reparse
            // point.
            for (DirectoryInfo? current = directory; current != null; current = current.Parent) if (current.LinkTarget != null || (current.Attributes & FileAttributes.ReparsePoint) != 0) throw new UpdateBlockedException("linked-path", "Linked install path");
            // The probe goes in the parent directory because Install creates the staging and
            // backup directories there, as siblings of the target.
            string probe = Path.Combine(directory.Parent!.FullName, ".cockpit-write-" + Guid.NewGuid().ToString("N"));
            try { File.WriteAllText(probe, ""); File.Delete(probe); }
            catch (Exception error) when (error is UnauthorizedAccessException or IOException) { throw new UpdateBlockedException("not-writable", "Install directory not writable", error); }
        }

        internal async Task Install(string target, string current, int parentPid)
        {
            target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
            Directory.SetCurrentDirectory(Root);
            ValidateTarget(target);
            FileStream lockStream;
            // FileShare.None makes a second concurrent install fail with IOException, reported as
            // busy; the lock is held until Install returns.
            try { lockStream = new FileStream(Path.Combine(Root, "operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException error) { throw new UpdateBlockedException("busy", "Another update operation is running", error); }
            using FileStream _guard = lockStream;
            var release = ReadPendingChecked(current);
            string staging = target + ".update-" + Guid.NewGuid().ToString("N");
            // Staging and backup sit beside the target; the backup name ends in a 17-digit UTC
            // timestamp.
            string backup = target + ".previous-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
            string ready = Path.Combine(Root, "ready-" + Guid.NewGuid().ToString("N"));
            string next;
            // If extraction fails, the partial staging directory is removed, and the failure is
            // mapped to not-writable or extract-failed.
            try { next = Packages.Extract(Path.Combine(Pending, "package.zip"), staging, release); }
            catch (UnauthorizedAccessException error) { if (Directory.Exists(staging)) Directory.Delete(staging, true); throw new UpdateBlockedException("not-writable", "Install directory not writable", error); }
            catch (IOException error) { if (Directory.Exists(staging)) Directory.Delete(staging, true); throw new UpdateBlockedException("extract-failed", "Could not unpack update", error); }
            // Printed and flushed only after verification and extraction succeed; this process
            // then waits for the parent process to exit.
            Console.WriteLine("INSTALL_READY"); Console.Out.Flush();
            // phase records how far the install got and is written into the failure result.
            string phase = "waiting_for_exit";
            try
            {
                // Waits up to 90 seconds for the parent process. An id that no longer exists
                // counts as exited, while a timeout fails the install with phase waiting_for_exit.
                try { using var parent = Process.GetProcessById(parentPid); using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(90)); await parent.WaitForExitAsync(wait.Token); }
                catch (ArgumentException) { }
                phase = "replacing_files";
                // The callback updates phase before launching, so a failed health check is
                // recorded as starting_new_version.
                await Swap(target, next, backup, async () => { phase = "starting_new_version"; return await LaunchHealthy(target, ready); });
                phase = "recording_success";
                string resultFile = Path.Combine(Root, "last-result.json");
                JsonNode result = new JsonObject { ["status"] = "installed", ["version"] = release.Version, ["backup"] = backup };
                File.WriteAllText(resultFile, result.ToJsonString());
                string failed = Path.Combine(Root, "failed-version");
                // The failed-version marker is cleared only when it names this same version.
                if (File.Exists(failed) && File.ReadAllText(failed) == release.Version) File.Delete(failed);
            }
            catch (Exception error)
            {
                // Records the failing version and a failure result with its phase, error type and
                // HResult, then rethrows so Main prints the error.
                File.WriteAllText(Path.Combine(Root, "failed-version"), release.Version);
                string resultFile = Path.Combine(Root, "last-result.json");
                JsonNode result = new JsonObject { ["status"] = "failed", ["version"] = release.Version, ["phase"] = phase, ["error_type"] = error.GetType().Name, ["error_code"] = error.HResult };
                File.WriteAllText(resultFile, result.ToJsonString());
                throw;
            }
            finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
        }

        /// <summary>
        /// Steps run in this order: target to backup, next to target, then the health check. On any
        /// failure, a directory at target is moved to a .failed-&lt;guid&gt; name, the backup is
        /// moved back, and the original error is rethrown.
        /// </summary>
        internal static async Task Swap(string target, string next, string backup, Func<Task<bool>> healthy)
        {
            Move(target, backup);
            try { Move(next, target); if (!await healthy()) throw new IOException("Updated application did not become ready"); }
            catch { if (Directory.Exists(target)) Move(target, target + ".failed-" + Guid.NewGuid().ToString("N")); Move(backup, target); throw; }
        }

        /// <summary>
        /// Health means the new process creates the ready file and is still running 3 seconds
        /// later. It is polled every 500 ms, up to 120 times, which is about 60 seconds. An early
        /// exit or a missing ready file returns false, and a process still running at the end is
        /// killed.
        /// </summary>
        internal static async Task<bool> LaunchHealthy(string target, string ready)
        {
            var startup = new ProcessStartInfo(Executable(target)) { UseShellExecute = false, WorkingDirectory = target };
            startup.ArgumentList.Add("--update-ready"); startup.ArgumentList.Add(ready);
            using var process = Process.Start(startup);
            if (process == null) return false;
            for (int i = 0; i < 120; i++)
            {
                if (process.HasExited) return false;
                if (File.Exists(ready)) { await Task.Delay(3000); return !process.HasExited; }
                await Task.Delay(500);
            }
            if (!process.HasExited) { process.Kill(true); await process.WaitForExitAsync(); }
            return false;
        }

        internal static TimeSpan DownloadBudget = TimeSpan.FromMinutes(8);
        internal static TimeSpan StallLimit = TimeSpan.FromSeconds(30);
    }
    /// <summary>
    /// Reason is the short code that Main copies into the JSON reason field; the inner exception
    /// supplies the error type that Main reports.
    /// </summary>
    internal sealed class UpdateBlockedException(string reason, string message, Exception? inner = null) : Exception(message, inner) { internal string Reason { get; } = reason; }
}
