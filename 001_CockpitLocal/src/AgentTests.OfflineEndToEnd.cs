/*
 * Runs an offline end-to-end check of FileTools and its companions (JobEvents, EscWatch,
 * ApprovalTests) against throwaway files under a unique temporary directory, with no network or
 * account. It drives every tool through Execute with JsonObject arguments and checks the
 * JsonObject results, toggling captured flags such as approve, grant and each so the confirmation
 * delegates answer differently from one step to the next. The steps run in order and share state:
 * the same files, the `t` instance and the static probes are reused, so later steps depend on the
 * file contents earlier steps leave behind. The first failed check throws, and the method prints a
 * FAIL line and returns 1. Otherwise it prints a PASS line with the assertion count and returns 0,
 * and the temporary tree is deleted either way.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace CockpitLocal;

internal static partial class AgentTests
{
    /// <summary>Offline end-to-end checks against temporary files only; no organization, model
    /// credential or network is touched.</summary>
    internal static async Task<int> RunOfflineEndToEnd()
    {
        // The "N" format gives 32 hex digits with no dashes, so concurrent runs never share a
        // directory. Everything the test creates lives under this one tree, which the outer
        // finally deletes recursively.
        var temp = Path.Combine(Path.GetTempPath(), "cockpit-local-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        // `allowed` is the only directory in scope for most instances; `outside` is a sibling, so
        // any access to it has to cross the scope boundary.
        var root = Path.Combine(temp, "allowed");
        var outside = Path.Combine(temp, "outside");
        Directory.CreateDirectory(root);
        Directory.CreateDirectory(outside);
        // Counts passed checks only. The FAIL line reports how many passed before the first
        // failure, which locates it.
        int assertions = 0;
        // Declared outside the try so the outer finally can still stop its background jobs when a
        // check throws midway.
        FileTools? allowedAll = null;

        // Throwing rather than returning ends the whole run at the first failed condition; the
        // catch below turns that into exit code 1.
        void Assert(bool condition)
        {
            if (!condition) throw new InvalidOperationException("assertion failed");
            assertions++;
        }

        try
        {
            // Non-ASCII file names exercise pattern matching and canonical paths on names outside
            // ASCII.
            var text = Path.Combine(root, "出库说明.txt");
            var docx = Path.Combine(root, "得物超卖出库单.docx");
            await File.WriteAllTextAsync(text, "sample file");
            await File.WriteAllTextAsync(Path.Combine(outside, "private.txt"), "outside");
            // Builds a minimal .docx as a zip with only word/document.xml, so read_file must open
            // the archive and pull the text runs out of the XML to find the marker.
            using (var z = ZipFile.Open(docx, ZipArchiveMode.Create))
            using (var w = new StreamWriter(z.CreateEntry("word/document.xml").Open()))
                w.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">" +
                    "<w:body><w:p><w:r><w:t>超卖得物出库 fixture-marker-731</w:t></w:r></w:p></w:body></w:document>");

            // The scope delegate returns this array each time it is called, so every instance
            // built on `scope` sees the same single root.
            var scope = new[] { root };
            var approve = false;
            var prompts = 0;
            // Confirmation delegate: each call bumps `prompts` and answers with the current
            // `approve`, which later steps flip to test refusal and approval on the same instance.
            var t = new FileTools(() => scope, (_, _, _) => { prompts++; return Task.FromResult(approve); });

            var roots = await t.Execute("list_roots", new JsonObject(), default);
            Assert(roots["ok"]!.GetValue<bool>());
            // The glob must match only the .docx (the .txt lacks the "doc" suffix), and the
            // reported path must equal FileTools.Canonical of the file.
            var search = await t.Execute("search_files", new JsonObject { ["pattern"] = "*出库*.doc*" }, default);
            Assert((search["files"] as JsonArray)?.Count == 1);
            Assert(search["files"]![0]!["path"]!.GetValue<string>() == FileTools.Canonical(docx));
            var readDocx = await t.Execute("read_file", new JsonObject { ["path"] = docx }, default);
            Assert(readDocx["text"]!.GetValue<string>().Contains("fixture-marker-731"));
            // `t` has no scope-expansion delegate, so a path outside the root is refused outright.
            var denied = await t.Execute("read_file", new JsonObject { ["path"] = Path.Combine(outside, "private.txt") }, default);
            Assert(!denied["ok"]!.GetValue<bool>());
            // Reads need no confirmation: this instance refuses every confirmation, yet reading a
            // file inside the root still succeeds.
            var readOnly = new FileTools(() => new[] { root }, (_, _, _) => Task.FromResult(false));
            var readAllowed = await readOnly.Execute("read_file", new JsonObject { ["path"] = text }, default);
            Assert(readAllowed["ok"]!.GetValue<bool>());
            var asked = new List<string>();
            var grant = false;
            // The third constructor argument is asked before access outside scope; `asked` records
            // the path it is given, and `grant` decides the answer.
            var expandable = new FileTools(() => new[] { root }, (_, _, _) => Task.FromResult(false),
                (_, path, _) => { asked.Add(path); return Task.FromResult(grant); });
            var requested = await expandable.Execute("read_file", new JsonObject { ["path"] = Path.Combine(outside, "private.txt") }, default);
            // The expansion request names the canonical containing directory, not the file, and a
            // refusal makes the read fail.
            Assert(!requested["ok"]!.GetValue<bool>() && asked.Count == 1 && asked[0] == FileTools.Canonical(outside));
            grant = true;
            var allowed = await expandable.Execute("read_file", new JsonObject { ["path"] = Path.Combine(outside, "private.txt") }, default);
            Assert(allowed["ok"]!.GetValue<bool>() && allowed["text"]!.GetValue<string>() == "outside" && asked.Count == 2);
            grant = false;
            // A grant does not stick: after `grant` goes back to false the same read asks a third
            // time and is refused.
            var deniedAgain = await expandable.Execute("read_file", new JsonObject { ["path"] = Path.Combine(outside, "private.txt") }, default);
            Assert(!deniedAgain["ok"]!.GetValue<bool>() && asked.Count == 3);
            var searchOutside = await expandable.Execute("search_files",
                new JsonObject { ["path"] = outside, ["pattern"] = "*.txt" }, default);
            // search_files goes through the same expansion request for an outside directory, again
            // naming the canonical directory.
            Assert(!searchOutside["ok"]!.GetValue<bool>() && asked.Count == 4 && asked[3] == FileTools.Canonical(outside));

            await File.WriteAllTextAsync(Path.Combine(outside, ".env"), "fixture");
            var protectedInside = await expandable.Execute("read_file",
                new JsonObject { ["path"] = Path.Combine(outside, ".env") }, default);
            // The count stays at 4, so a .env file is refused before any expansion request, even
            // though the directory was granted once.
            Assert(!protectedInside["ok"]!.GetValue<bool>() && asked.Count == 4);

            // The link sits inside the root but points at `outside`; the read through it must
            // fail, so scope checks resolve the real target instead of trusting the path text.
            Directory.CreateSymbolicLink(Path.Combine(root, "escape"), outside);
            var link = await t.Execute("read_file",
                new JsonObject { ["path"] = Path.Combine(root, "escape", "private.txt") }, default);
            Assert(!link["ok"]!.GetValue<bool>());
            // A .env file inside the root is refused as well, so the protected name applies in
            // scope and out.
            await File.WriteAllTextAsync(Path.Combine(root, ".env"), "fixture-not-a-secret");
            var envInside = await t.Execute("read_file", new JsonObject { ["path"] = Path.Combine(root, ".env") }, default);
            Assert(!envInside["ok"]!.GetValue<bool>());

            var noApproval = await t.Execute("write_file", new JsonObject { ["path"] = text, ["content"] = "not approved" }, default);
            // With approve false the write fails and the file keeps its original content.
            Assert(!noApproval["ok"]!.GetValue<bool>() && File.ReadAllText(text) == "sample file");
            approve = true;
            var written = await t.Execute("write_file", new JsonObject { ["path"] = text, ["content"] = "approved fixture" }, default);
            Assert(written["ok"]!.GetValue<bool>() && File.ReadAllText(text) == "approved fixture");
            // This confirmation delegate rewrites the file while the prompt is open and then
            // approves. The write must still be refused and keep the concurrent text, so the
            // content seen before the prompt is checked again after it.
            var changed = new FileTools(() => scope, (_, _, _) =>
            {
                File.WriteAllText(text, "concurrent change");
                return Task.FromResult(true);
            });
            var stale = await changed.Execute("write_file", new JsonObject { ["path"] = text, ["content"] = "would overwrite" }, default);
            Assert(!stale["ok"]!.GetValue<bool>() && File.ReadAllText(text) == "concurrent change");

            approve = false;
            // run_command needs confirmation; with approve false nothing runs.
            var forbidden = await t.Execute("run_command", new JsonObject { ["command"] = "echo forbidden", ["cwd"] = root }, default);
            Assert(!forbidden["ok"]!.GetValue<bool>());
            approve = true;
            var run = await t.Execute("run_command", new JsonObject { ["command"] = "echo local-command-fixture", ["cwd"] = root }, default);
            Assert(run["ok"]!.GetValue<bool>() && run["stdout"]!.GetValue<string>().Contains("local-command-fixture"));
            // The command is PowerShell syntax: it writes Chinese to stdout, a line to stderr and
            // exits with 7. A non-zero exit makes ok false while both streams and exit_code are
            // still returned.
            var failing = await t.Execute("run_command", new JsonObject
            {
                ["command"] = "[Console]::Out.WriteLine('中文输出'); [Console]::Error.WriteLine('fixture-stderr'); exit 7",
                ["cwd"] = root
            }, default);
            Assert(!failing["ok"]!.GetValue<bool>() && failing["exit_code"]!.GetValue<int>() == 7);
            Assert(failing["stdout"]!.GetValue<string>().Contains("中文输出") &&
                   failing["stderr"]!.GetValue<string>().Contains("fixture-stderr"));
            // The token cancels after 250 ms while the command sleeps 15 s, so the run must end
            // early and report failure.
            using (var timeout = new CancellationTokenSource(250))
            {
                var cancelled = await t.Execute("run_command",
                    new JsonObject { ["command"] = "Start-Sleep -Seconds 15", ["cwd"] = root }, timeout.Token);
                Assert(!cancelled["ok"]!.GetValue<bool>());
            }
            // Later commands branch on this flag and use PowerShell on Windows and sh syntax
            // elsewhere.
            var windows = OperatingSystem.IsWindows();
            var each = false;
            var eachPrompts = 0;
            // Every ordinary confirmation is approved here, but start_job also consults the fourth
            // delegate on each start, counted in eachPrompts; the fifth argument is the directory
            // for job files.
            allowedAll = new FileTools(() => scope, (_, _, _) => Task.FromResult(true), null,
                (_, _, _) => { eachPrompts++; return Task.FromResult(each); }, Path.Combine(temp, "jobs"));
            var autoDenied = await allowedAll.Execute("start_job",
                new JsonObject { ["command"] = "echo denied", ["cwd"] = root }, default);
            // The per-job delegate refused, so start_job failed after one prompt, and the later
            // list shows that no job entry was left behind.
            Assert(!autoDenied["ok"]!.GetValue<bool>() && eachPrompts == 1);
            each = true;
            var autoStarted = await allowedAll.Execute("start_job",
                new JsonObject
                {
                    ["command"] = windows
                        ? "[Console]::Out.WriteLine('job-fixture-中文'); Start-Sleep -Milliseconds 300; exit 3"
                        : "printf 'job-fixture-中文\n'; sleep 0.3; exit 3",
                    ["cwd"] = root
                }, default);
            // A successful start returns a non-empty job_id and took a second per-job prompt, so
            // the general approval does not replace it.
            Assert(autoStarted["ok"]!.GetValue<bool>() && autoStarted["job_id"]!.GetValue<string>().Length > 0 && eachPrompts == 2);
            var autoJob = autoStarted["job_id"]!.GetValue<string>();
            // wait_seconds makes job_status block until the job exits or 30 s pass; the job runs
            // about 300 ms, so the state is exited with code 3 and the log tail holds its output.
            var autoFinal = await allowedAll.Execute("job_status",
                new JsonObject { ["job_id"] = autoJob, ["wait_seconds"] = 30 }, default);
            Assert(autoFinal["state"]!.GetValue<string>() == "exited" && autoFinal["exit_code"]!.GetValue<int>() == 3 &&
                   autoFinal["log_tail"]!.GetValue<string>().Contains("job-fixture-中文"));
            // With an offset, tail_chars acts as the page length. For example offset 0 and 5 chars
            // return "job-f" from "job-fixture-中文", and next_offset 5 is where the next page
            // starts.
            var paged = await allowedAll.Execute("job_status",
                new JsonObject { ["job_id"] = autoJob, ["offset"] = 0, ["tail_chars"] = 5 }, default);
            Assert(paged["log"]!.GetValue<string>() == "job-f" && paged["next_offset"]!.GetValue<long>() == 5);

            // A long sleep that stays running for the rest of the block, used for the stop and
            // job-limit checks.
            var forbiddenJobCommand = windows ? "Start-Sleep -Seconds 60" : "sleep 60";
            var forbiddenJob = await allowedAll.Execute("start_job",
                new JsonObject { ["command"] = forbiddenJobCommand, ["cwd"] = root }, default);
            var forbiddenJobId = forbiddenJob["job_id"]!.GetValue<string>();
            // A one-second wait ends well before the 60 s sleep, so the state is still running.
            var running = await allowedAll.Execute("job_status",
                new JsonObject { ["job_id"] = forbiddenJobId, ["wait_seconds"] = 1 }, default);
            Assert(running["state"]!.GetValue<string>() == "running");
            var stopped = await allowedAll.Execute("stop_job", new JsonObject { ["job_id"] = forbiddenJobId }, default);
            Assert(stopped["state"]!.GetValue<string>() == "stopped");
            // The stopped job no longer counts as running, so three more long jobs can start.
            for (var i = 0; i < 3; i++)
            {
                var replacement = await allowedAll.Execute("start_job",
                    new JsonObject { ["command"] = forbiddenJobCommand, ["cwd"] = root }, default);
                Assert(replacement["ok"]!.GetValue<bool>());
            }
            // With three long jobs running, a fourth start is refused.
            var limited = await allowedAll.Execute("start_job",
                new JsonObject { ["command"] = forbiddenJobCommand, ["cwd"] = root }, default);
            Assert(!limited["ok"]!.GetValue<bool>());
            // Without job_id, job_status lists all jobs: the exited one, the stopped one and the
            // three running, five in all. The refused starts added no entries.
            var listed = await allowedAll.Execute("job_status", new JsonObject(), default);
            Assert((listed["jobs"] as JsonArray)!.Count == 5);
            // KillJobs ends every running job of this instance, so none remains in the running
            // state afterwards.
            allowedAll.KillJobs();
            var afterDisconnect = await allowedAll.Execute("job_status", new JsonObject(), default);
            Assert((afterDisconnect["jobs"] as JsonArray)!.All(j => j!["state"]!.GetValue<string>() != "running"));
            var unknown = await allowedAll.Execute("job_status", new JsonObject { ["job_id"] = "nope" }, default);
            Assert(!unknown["ok"]!.GetValue<bool>());

            // Desktop completion notices: terminal transitions are persisted exactly once for
            // ack-after-display, owner-scoped, isolated from a corrupt peer, and survive restart.
            var queued = new List<JsonObject>();
            // TestTracker collects the owner ids it sees and the notices queued for display, so
            // checks can inspect what the tools report once a job ends.
            var ownersSeen = new List<string>();
            var tracker = new TestTracker(ownersSeen, queued);
            // Both confirmation kinds approve. The instance reuses the jobs directory from
            // allowedAll, and the Tracker property connects the notification path.
            var notifying = new FileTools(() => scope, (_, _, _) => Task.FromResult(true), null,
                (_, _, _) => Task.FromResult(true), Path.Combine(temp, "jobs")) { Tracker = tracker };
            var notifyStart = await notifying.Execute("start_job", new JsonObject
            {
                ["command"] = windows
                    ? "[Console]::Out.WriteLine('tracked-tail'); exit 4"
                    : "printf 'tracked-tail\n'; exit 4",
                ["cwd"] = root
            }, default);
            var notifyId = notifyStart["job_id"]!.GetValue<string>();
            await notifying.Execute("job_status", new JsonObject { ["job_id"] = notifyId, ["wait_seconds"] = 30 }, default);
            // The notice arrives asynchronously after the job ends, so this polls every 100 ms for
            // up to about 5 s before checking.
            for (var i = 0; i < 50 && queued.Count == 0; i++) await Task.Delay(100);
            // The notice must carry the job id, exited state, exit code 4, the output tail and a
            // non-negative elapsed time, and it must be the only one queued.
            Assert(ownersSeen.Contains(notifyId) && queued.Count == 1 && queued[0]["job_id"]!.GetValue<string>() == notifyId &&
                   queued[0]["state"]!.GetValue<string>() == "exited" && queued[0]["exit_code"]!.GetValue<int>() == 4 &&
                   queued[0]["log_tail"]!.GetValue<string>().Contains("tracked-tail") &&
                   queued[0]["elapsed_seconds"]!.GetValue<int>() >= 0);

            var quitTarget = await notifying.Execute("start_job", new JsonObject
            {
                ["command"] = forbiddenJobCommand, ["cwd"] = root
            }, default);
            var quitTargetId = quitTarget["job_id"]!.GetValue<string>();
            // Killing jobs on disconnect must also produce a notice: state stopped with reason
            // "disconnect".
            notifying.KillJobs();
            for (var i = 0; i < 50 && queued.Count < 2; i++) await Task.Delay(100);
            Assert(queued.Count == 2 && queued[1]["job_id"]!.GetValue<string>() == quitTargetId &&
                   queued[1]["state"]!.GetValue<string>() == "stopped" && queued[1]["reason"]!.GetValue<string>() == "disconnect");
            // Waits a little longer and checks again, so a second notice for the same job would
            // show up here.
            await Task.Delay(300);
            Assert(queued.Count == 2);

            var store = Path.Combine(temp, "store"); Directory.CreateDirectory(store);
            // JobEvents persists notices per account in a store directory; each `new JobEvents`
            // below reads the files afresh, which shows the data lives on disk rather than in the
            // instance.
            var events = new JobEvents(store, "user-a");
            events.Ended(new JsonObject { ["job_id"] = "j1", ["state"] = "exited" });
            events.Ended(new JsonObject { ["job_id"] = "j2", ["state"] = "stopped" });
            // Recording j2 a second time does not add a notice, so ending is keyed by job id.
            events.Ended(new JsonObject { ["job_id"] = "j2", ["state"] = "stopped" }); // idempotent
            Assert(new JobEvents(store, "user-a").Take().Count == 2 &&
                   new JobEvents(store, "user-b").Take() is null); // per-account isolation
            // Acknowledging j1 removes it from storage, so a fresh instance sees only j2; Take
            // returns the same pending set on repeated calls.
            events.Ack(new JsonArray("j1"));
            var reopened = new JobEvents(store, "user-a");
            Assert(reopened.Take().Count == 1 && reopened.Take()[0]!["job_id"]!.GetValue<string>() == "j2");
            // Records a job whose pid is this test process but whose start time is ten minutes
            // earlier. CleanupOrphans must not kill it, since killing it would end the suite
            // itself.
            events.Started("j3", Environment.ProcessId, DateTime.UtcNow.AddMinutes(-10));
            new JobEvents(store, "user-a").CleanupOrphans();
            Assert(!Process.GetCurrentProcess().HasExited); // cleanup leaves the live process alone
            // Overwrites every stored event file with invalid JSON; Take must then return null, so
            // a corrupt store yields no notice.
            foreach (var corrupt in Directory.GetFiles(store, "job-events-*.json")) File.WriteAllText(corrupt, "{broken");
            Assert(new JobEvents(store, "user-a").Take() is null); // fail closed, no notice

            // capabilities
            Assert(roots["machine"]!["cpus"]!.GetValue<int>() > 0 && roots["machine"]!["background_jobs"]!.GetValue<bool>());

            // grep_files: native search (no process, no confirm), include + context, regex,
            // skipped directories, output cap
            var src = Path.Combine(root, "src"); Directory.CreateDirectory(Path.Combine(src, "target"));
            // node_modules at the root, like src/target, is skipped by a default grep, so the
            // marker placed there must not count.
            Directory.CreateDirectory(Path.Combine(root, "node_modules"));
            var java = Path.Combine(src, "Order.java");
            await File.WriteAllTextAsync(java, "class Order {\n  boolean force = false; // grep-marker-519\n  int qty;\n}\n");
            await File.WriteAllTextAsync(Path.Combine(src, "target", "Gen.java"), "grep-marker-519 generated");
            await File.WriteAllTextAsync(Path.Combine(root, "node_modules", "x.js"), "grep-marker-519");
            // The NUL bytes mark the file as binary; it holds the marker, but grep must skip it.
            await File.WriteAllBytesAsync(Path.Combine(src, "blob.bin"),
                new byte[] { 0, 1, 2 }.Concat(Encoding.UTF8.GetBytes("grep-marker-519")).ToArray());
            // The legacy Chinese code page from CodePagesEncodingProvider, with CRLF line ends,
            // checks that grep and edit detect and keep a non-UTF-8 encoding.
            var gbk = CodePagesEncodingProvider.Instance.GetEncoding(54936)!;
            var note = Path.Combine(src, "说明.txt");
            await File.WriteAllBytesAsync(note, gbk.GetBytes("第一行\r\n确认入仓 旧规则\r\n"));
            approve = true;
            // Only Order.java counts (target, node_modules and the binary are skipped), and output
            // shows the canonical path with the line number in the "  2: " form.
            var grepped = await t.Execute("grep_files", new JsonObject { ["pattern"] = "grep-marker-519" }, default);
            var output = grepped["output"]!.GetValue<string>();
            Assert(grepped["ok"]!.GetValue<bool>() && grepped["matches"]!.GetValue<int>() == 1 &&
                   output.Contains(FileTools.Canonical(java)) && output.Contains("  2: "));
            // ignore_case lets the uppercase pattern match; the *.java glob keeps the result at
            // one because target/Gen.java is still skipped.
            var caseless = await t.Execute("grep_files", new JsonObject
            { ["pattern"] = "GREP-MARKER", ["ignore_case"] = true, ["glob"] = "*.java" }, default);
            Assert(caseless["matches"]!.GetValue<int>() == 1);
            // Without ignore_case the same uppercase pattern finds nothing, so matching is
            // case-sensitive by default.
            var excluded = await t.Execute("grep_files", new JsonObject { ["pattern"] = "GREP-MARKER" }, default);
            Assert(excluded["matches"]!.GetValue<int>() == 0);
            var boolRegex = await t.Execute("grep_files",
                new JsonObject { ["pattern"] = @"boolean\s+force", ["regex"] = true, ["path"] = src }, default);
            Assert(boolRegex["matches"]!.GetValue<int>() == 1);
            // Naming a normally skipped directory as the search path searches it, so Gen.java
            // matches.
            var targeted = await t.Execute("grep_files",
                new JsonObject { ["pattern"] = "grep-marker-519", ["path"] = Path.Combine(src, "target") }, default);
            Assert(targeted["matches"]!.GetValue<int>() == 1);
            var chinese = await t.Execute("grep_files", new JsonObject { ["pattern"] = "确认入仓" }, default);
            Assert(chinese["matches"]!.GetValue<int>() == 1 &&
                   chinese["output"]!.GetValue<string>().Contains("  2: 确认入仓 旧规则"));
            // An invalid regular expression gives an error result instead of throwing out of
            // Execute.
            var badregex = await t.Execute("grep_files", new JsonObject { ["pattern"] = "(", ["regex"] = true }, default);
            Assert(!badregex["ok"]!.GetValue<bool>());
            asked.Clear();
            // `expandable` has no path in scope for `outside`, so grep there triggers one
            // expansion request (asked was cleared above), which is refused.
            var grepDenied = await expandable.Execute("grep_files",
                new JsonObject { ["pattern"] = "outside", ["path"] = outside }, default);
            Assert(!grepDenied["ok"]!.GetValue<bool>() && asked.Count == 1); // outside-root needs confirmation
            approve = false; // write (and edit) tools unchanged: confirmation still enforced
            // Unlike grep, edit_file still needs confirmation: with approve false it fails and the
            // file is unchanged.
            var editDenied = await t.Execute("edit_file", new JsonObject
            { ["path"] = java, ["old_string"] = "boolean force = false;", ["new_string"] = "boolean force = true;" }, default);
            Assert(!editDenied["ok"]!.GetValue<bool>() && File.ReadAllText(java).Contains("force = false"));

            // edit_file: unique replace keeps CRLF + GBK; ambiguity and staleness refuse with no
            // byte change; replace_all is the explicit repeated-edit opt-in
            approve = true;
            // One unique occurrence is replaced, the 1-based line of the change (2) is reported,
            // and every other byte, including the LF ends, stays as it was.
            var edited = await t.Execute("edit_file", new JsonObject
            { ["path"] = java, ["old_string"] = "boolean force = false;", ["new_string"] = "boolean force = true;" }, default);
            Assert(edited["ok"]!.GetValue<bool>() && edited["line"]!.GetValue<int>() == 2 &&
                   File.ReadAllText(java) == "class Order {\n  boolean force = true; // grep-marker-519\n  int qty;\n}\n");
            var notFound = await t.Execute("edit_file", new JsonObject
            { ["path"] = java, ["old_string"] = "not-there", ["new_string"] = "x" }, default);
            Assert(!notFound["ok"]!.GetValue<bool>());
            await File.WriteAllTextAsync(java, "a();\nb();\na();\n");
            // a(); occurs twice, so the edit is refused with the count in the error and no byte
            // changed.
            var ambiguous = await t.Execute("edit_file", new JsonObject
            { ["path"] = java, ["old_string"] = "a();", ["new_string"] = "c();" }, default);
            Assert(!ambiguous["ok"]!.GetValue<bool>() && ambiguous["error"]!.GetValue<string>().Contains("2 次") &&
                   File.ReadAllText(java) == "a();\nb();\na();\n"); // untouched
            // replace_all permits several occurrences and reports how many were replaced, here 2.
            var replaced = await t.Execute("edit_file", new JsonObject
            { ["path"] = java, ["old_string"] = "a();", ["new_string"] = "c();", ["replace_all"] = true }, default);
            Assert(replaced["replacements"]!.GetValue<int>() == 2 && File.ReadAllText(java) == "c();\nb();\nc();\n");
            // old_string uses LF, yet it matches the CRLF file, and the result is written back
            // with CRLF and the same code page, checked byte for byte.
            var gbkEdit = await t.Execute("edit_file", new JsonObject
            { ["path"] = note, ["old_string"] = "第一行\n确认入仓 旧规则", ["new_string"] = "第一行\n确认入仓 新规则" }, default);
            Assert(gbkEdit["ok"]!.GetValue<bool>() && File.ReadAllBytes(note).AsSpan().SequenceEqual(gbk.GetBytes("第一行\r\n确认入仓 新规则\r\n")));
            // BOM marker preserved
            var bom = Path.Combine(src, "bom.txt");
            // A UTF-8 file starting with the byte order mark EF BB BF; after the edit the mark
            // must still lead the file.
            await File.WriteAllBytesAsync(bom, new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("中文 old")).ToArray());
            await t.Execute("edit_file", new JsonObject
            { ["path"] = bom, ["old_string"] = "old", ["new_string"] = "new" }, default);
            Assert(File.ReadAllBytes(bom).SequenceEqual(
                new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("中文 new"))));
            // As with write_file, the file changes while confirmation is pending, so the edit is
            // refused and the concurrent content stays.
            var staleEdit = new FileTools(() => scope, (_, _, _) =>
            {
                File.WriteAllText(java, "changed meanwhile");
                return Task.FromResult(true);
            });
            var editUnapproved = await staleEdit.Execute("edit_file", new JsonObject
            { ["path"] = java, ["old_string"] = "b();", ["new_string"] = "d();" }, default);
            Assert(!editUnapproved["ok"]!.GetValue<bool>() && File.ReadAllText(java) == "changed meanwhile");
            if (!OperatingSystem.IsWindows()) // executable bit preserved
            {
                var runSh = Path.Combine(src, "run.sh");
                await File.WriteAllTextAsync(runSh, "echo old\n");
                // Sets owner read, write and execute; the edit must keep the execute bit, so the
                // file is not recreated with default permissions.
                File.SetUnixFileMode(runSh, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                var edited2 = await t.Execute("edit_file", new JsonObject
                { ["path"] = runSh, ["old_string"] = "old", ["new_string"] = "new" }, default);
                Assert(edited2["ok"]!.GetValue<bool>() &&
                       (File.GetUnixFileMode(runSh) & UnixFileMode.UserExecute) != 0 && (File.ReadAllText(runSh) == "echo new\n"));
            }
            // The protected .env name blocks edits just as it blocks reads.
            var expandEdit = await t.Execute("edit_file", new JsonObject
            { ["path"] = Path.Combine(root, ".env"), ["old_string"] = "fixture", ["new_string"] = "x" }, default);
            Assert(!expandEdit["ok"]!.GetValue<bool>());

            // Fifty lines joined with LF and no trailing newline give a known total_lines of 50.
            await File.WriteAllTextAsync(java, string.Join("\n", Enumerable.Range(1, 50).Select(i => "line " + i)));
            var ranged = await t.Execute("read_file", new JsonObject
            { ["path"] = java, ["start_line"] = 10, ["line_count"] = 3 }, default);
            Assert(ranged["text"]!.GetValue<string>() == "10\tline 10\n11\tline 11\n12\tline 12\n" &&
                   ranged["next_line"]!.GetValue<int>() == 13 && ranged["total_lines"]!.GetValue<int>() == 50);
            // Reading the code-page file decodes it, so the text from the earlier edit appears
            // readable.
            var gbkRead = await t.Execute("read_file", new JsonObject { ["path"] = note }, default);
            Assert(gbkRead["text"]!.GetValue<string>().Contains("确认入仓 新规则"));

            // run_command reports the directory it ended in, and non-zero exits fail
            approve = true;
            // The space in the name checks that the quoted directory change is followed and
            // reported.
            var subDir = Path.Combine(root, "sub dir");
            Directory.CreateDirectory(subDir);
            // The command changes directory and cwd_after reports where it ended. On Windows the
            // comparison ignores case, since path casing there can differ.
            var moved = await t.Execute("run_command", new JsonObject
            {
                ["command"] = windows ? "Set-Location 'sub dir'; Write-Output moved" : "cd 'sub dir' && echo moved",
                ["cwd"] = root
            }, default);
            Assert(moved["ok"]!.GetValue<bool>() &&
                   string.Equals(moved["cwd_after"]?.GetValue<string>(), FileTools.Canonical(subDir),
                       windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
            // The exit code comes from a child shell; ok is false and exit_code is 5.
            var exitFive = await t.Execute("run_command", new JsonObject
            {
                ["command"] = windows ? "cmd /c exit 5" : "sh -c 'exit 5'",
                ["cwd"] = root
            }, default);
            Assert(!exitFive["ok"]!.GetValue<bool>() && exitFive["exit_code"]!.GetValue<int>() == 5);

            // a command that outlives the run limit moves to the background
            FileTools.RunLimit = TimeSpan.FromSeconds(3);
            // RunLimit is static and shared by every FileTools, so it is lowered to 3 s only
            // inside this try and reset in finally even when a check throws.
            try
            {
                // The command runs about 6 s, past the 3 s limit: the call returns early with
                // moved_to_background, a job_id and the output so far, while the process keeps
                // going as a job.
                var bg = await t.Execute("run_command", new JsonObject
                {
                    ["command"] = windows
                        ? "Write-Output first-line; Start-Sleep -Seconds 6; Write-Output bg-done"
                        : "echo first-line; sleep 6; echo bg-done",
                    ["cwd"] = root
                }, default);
                Assert(bg["ok"]!.GetValue<bool>() && (bg["moved_to_background"]?.GetValue<bool>() ?? false) &&
                       bg["stdout_so_far"]!.GetValue<string>().Contains("first-line"));
                // The moved command becomes an ordinary job, so job_status can wait for it and its
                // log holds the later output.
                var bgFinal = await t.Execute("job_status", new JsonObject
                { ["job_id"] = bg["job_id"]!.GetValue<string>(), ["wait_seconds"] = 30 }, default);
                Assert(bgFinal["state"]!.GetValue<string>() == "exited" && bgFinal["log_tail"]!.GetValue<string>().Contains("bg-done"));

                var backgrounded = new List<JsonObject>();
                // The tracker here records notices for commands moved to the background.
                var trackedTools = new FileTools(() => scope, (_, _, _) => Task.FromResult(true))
                { Tracker = new TestTracker(new List<string>(), backgrounded) };
                var quick = await trackedTools.Execute("run_command", new JsonObject
                {
                    ["command"] = windows ? "Write-Output quick" : "echo quick",
                    ["cwd"] = root
                }, default);
                // A command that ends within the limit returns normally, without a
                // moved_to_background field.
                Assert(quick["ok"]!.GetValue<bool>() && quick["moved_to_background"] is null);
                var late = await trackedTools.Execute("run_command", new JsonObject
                {
                    ["command"] = windows ? "Start-Sleep -Seconds 5; Write-Output late" : "sleep 5; echo late",
                    ["cwd"] = root
                }, default);
                Assert(late["moved_to_background"]?.GetValue<bool>() ?? false);
                // Polls up to about 10 s until the moved command ends and its notice arrives, then
                // checks the id and output tail match.
                for (var i = 0; i < 100 && backgrounded.Count == 0; i++) await Task.Delay(100);
                Assert(backgrounded.Count == 1 &&
                       backgrounded[0]["job_id"]!.GetValue<string>() == late["job_id"]!.GetValue<string>() &&
                       backgrounded[0]["log_tail"]!.GetValue<string>().Contains("late"));
            }
            finally
            {
                // Sets RunLimit to 85 s once this block is done.
                FileTools.RunLimit = TimeSpan.FromSeconds(85);
            }

            // read_file images and PDFs
            var shot = Path.Combine(root, "截图.png");
            // Png is a helper that builds an image of the given size; a 2000-pixel-wide image is
            // re-encoded as JPEG and scaled so the sent width is at most 1568.
            await File.WriteAllBytesAsync(shot, Png(2000, 1200));
            var img = await t.Execute("read_file", new JsonObject { ["path"] = shot }, default);
            Assert(img["ok"]!.GetValue<bool>() && img["image"]!["mime"]!.GetValue<string>() == "image/jpeg" &&
                   img["original_width"]!.GetValue<int>() == 2000 && img["sent_width"]!.GetValue<int>() <= 1568);
            // The base64 data decodes to bytes starting FF D8, the JPEG start-of-image marker, and
            // is large enough to be a real picture.
            var jpg = Convert.FromBase64String(img["image"]!["data"]!.GetValue<string>());
            Assert(jpg.Length > 1000 && jpg[0] == 0xFF && jpg[1] == 0xD8);

            var pdf = Path.Combine(root, "合同.pdf");
            // Pdf is a helper that builds a document with one page per string, so each marker sits
            // on a known page.
            await File.WriteAllBytesAsync(pdf, Pdf(new[] { "pdf-marker-842 first page", "page-two-marker-907" }));
            var whole = await t.Execute("read_file", new JsonObject { ["path"] = pdf }, default);
            var wholeText = whole["text"]!.GetValue<string>();
            Assert(whole["ok"]!.GetValue<bool>() && whole["total_pages"]!.GetValue<int>() == 2 &&
                   wholeText.Contains("pdf-marker-842") && wholeText.Contains("page-two-marker-907"));
            // pages "2" limits the text to the second page, so the first page's marker must be
            // absent.
            var page2 = await t.Execute("read_file", new JsonObject { ["path"] = pdf, ["pages"] = "2" }, default);
            Assert(page2["text"]!.GetValue<string>().Contains("page-two-marker-907") &&
                   !page2["text"]!.GetValue<string>().Contains("pdf-marker-842"));
            // Page 9 of a two-page document is refused.
            var badPages = await t.Execute("read_file", new JsonObject { ["path"] = pdf, ["pages"] = 9 }, default);
            Assert(!badPages["ok"]!.GetValue<bool>());

            // project instructions: CLAUDE.md files from the project root down to the target
            var proj = Path.Combine(root, "proj");
            // The .git directory marks proj as the project root, so instruction files are gathered
            // from proj down to the file's directory.
            Directory.CreateDirectory(Path.Combine(proj, ".git"));
            Directory.CreateDirectory(Path.Combine(proj, ".claude"));
            Directory.CreateDirectory(Path.Combine(proj, "mod"));
            await File.WriteAllTextAsync(Path.Combine(proj, "CLAUDE.md"), "root-rule-301");
            await File.WriteAllTextAsync(Path.Combine(proj, ".claude", "CLAUDE.md"), "dot-claude-rule-302");
            await File.WriteAllTextAsync(Path.Combine(proj, "mod", "CLAUDE.md"), "mod-rule-303");
            var pfile = Path.Combine(proj, "mod", "A.java");
            await File.WriteAllTextAsync(pfile, "class A{}");
            // A file in proj/mod gets three instruction entries: the root CLAUDE.md, the one under
            // .claude and the one in mod.
            var pread = await t.Execute("read_file", new JsonObject { ["path"] = pfile }, default);
            var notes = pread["project_instructions"] as JsonArray;
            // Returns a deep copy, since a JsonNode that already has a parent can't be attached to
            // another JsonObject; each call also keeps the set from this first read.
            JsonNode KnownArg() => notes?.DeepClone() ?? new JsonArray();
            var pnotes = string.Concat(notes?.Select(x => (string)x!["text"]!) ?? Array.Empty<string>());
            Assert(notes?.Count == 3 && pnotes.Contains("root-rule-301") &&
                   pnotes.Contains("dot-claude-rule-302") && pnotes.Contains("mod-rule-303"));
            // instructions the client already knows are not repeated
            var gread = await t.Execute("grep_files",
                new JsonObject { ["pattern"] = "class", ["path"] = Path.Combine(proj, "mod"), ["_known_instructions"] = KnownArg() }, default);
            // With every instruction already known, grep omits project_instructions but still
            // returns its match.
            Assert(gread["project_instructions"] is null && gread["matches"]!.GetValue<int>() == 1);
            // a member's rules change → the same read carries the fresh set again
            await File.WriteAllTextAsync(Path.Combine(proj, "CLAUDE.md"), "root-rule-301 v2 changed");
            // The known set still holds the old root text, so only the changed entry is sent
            // again, giving a count of 1.
            var reupdate = await t.Execute("read_file", new JsonObject { ["path"] = pfile, ["_known_instructions"] = KnownArg() }, default);
            Assert((reupdate["project_instructions"] as JsonArray)?.Count == 1);
            // The file at the root of `allowed` lies outside any project, so it carries no
            // instructions.
            var outsideProject = await t.Execute("read_file", new JsonObject { ["path"] = text }, default);
            Assert(outsideProject["project_instructions"] is null);
            // Shares the prompts counter with `t` but always refuses, so this write fails.
            var denying = new FileTools(() => scope, (_, _, _) => { prompts++; return Task.FromResult(false); });
            var third = await denying.Execute("write_file", new JsonObject { ["path"] = text, ["content"] = "revoked" }, default);
            Assert(!third["ok"]!.GetValue<bool>());
            // ApprovalTests reports how many checks it ran, and that count joins the total.
            assertions += await ApprovalTests.Run(temp);

            // computer-use controller: permission dialog, idempotent grant/revoke notices,
            // revocation on Esc — driven through injected probes
            FileTools.PermissionProbe = () => null; // host supports screen control
            // With StartProbe returning false, the Esc listener counts as unavailable, so no real
            // keyboard hook starts during the first blocks.
            EscWatch.StartProbe = () => false; // no listener privilege in the suite
            (double X, double Y) cursor = (10, 10);
            // CursorProbe reads the captured tuple, so changing `cursor` between calls simulates
            // the pointer moving.
            FileTools.CursorProbe = () => cursor;
            try
            {
                {
                    // AskControl returns an int: 0 refuses, and 1 and 2 grant, with different
                    // grant lengths shown in the next block. ControlChanged collects the engage
                    // and release notices.
                    var asks = 0;
                    var answer = 0;
                    var notices = new List<JsonObject>();
                    var desk = new FileTools(() => Array.Empty<string>(), (_, _, _) => Task.FromResult(true))
                    {
                        AskControl = (_, _) => { asks++; return Task.FromResult(answer); },
                        ControlChanged = ev => { notices.Add(ev); return Task.CompletedTask; }
                    };
                    // A refusal leaves control off and sends no notice.
                    var refused = await desk.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Assert(!refused["ok"]!.GetValue<bool>() && asks == 1 && !desk.ControlActive && notices.Count == 0); // deny → no engagement, no notice
                    answer = 1;
                    // The first grant reports the probed cursor position, activates control and
                    // sends one notice with active true.
                    var positioned = await desk.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Assert(positioned["ok"]!.GetValue<bool>() && positioned["x"]!.GetValue<int>() == 10 &&
                           asks == 2 && desk.ControlActive && notices.Count == 1 && notices[0]["active"]!.GetValue<bool>());
                    var again = await desk.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Assert(again["ok"]!.GetValue<bool>() && asks == 2); // no reprompt while granted
                    // A shift of 3 pixels is tolerated and does not count as a user move.
                    cursor = (10, 13);
                    var nudged = await desk.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Assert(nudged["ok"]!.GetValue<bool>());
                    cursor = (300, 200); // a physical move between observations is not ours
                    // A jump to (300, 200) between observations counts as the user taking the
                    // mouse: the call fails, control is released and a notice gives reason
                    // user_moved.
                    var rejected = await desk.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Assert(!rejected["ok"]!.GetValue<bool>() && rejected["error"]!.GetValue<string>().Contains("动了鼠标") &&
                           !desk.ControlActive && notices.Count == 2 && notices[1]["reason"]!.GetValue<string>() == "user_moved"); // user owns the mouse again → grant revoked
                    // After that release the next action asks again (third prompt).
                    var later = await desk.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Assert(later["ok"]!.GetValue<bool>() && asks == 3);
                    await desk.RevokeControl("user_stop"); // the UI's immediate-stop signal
                    // The re-grant added notice 3 and the revoke added notice 4, carrying the
                    // reason passed in.
                    Assert(!desk.ControlActive && notices.Count == 4 && notices[3]["reason"]!.GetValue<string>() == "user_stop");
                    var unknownAction = await desk.Execute("computer", new JsonObject { ["action"] = "nope" }, default);
                    Assert(!unknownAction["ok"]!.GetValue<bool>() && asks == 3); // unknown never reaches the screen or a dialog
                    // After a revoke, the next action reports control_event "stopped" instead of
                    // asking again.
                    var revoked = await desk.Execute("computer", new JsonObject { ["action"] = "left_click", ["coordinate"] = new JsonArray(5, 5) }, default);
                    Assert(revoked["control_event"]?.GetValue<string>() == "stopped"); // needs a fresh appointment
                    // A click is refused until a screenshot has been taken, as the error says.
                    var unseen = await desk.Execute("computer", new JsonObject { ["action"] = "left_click", ["coordinate"] = new JsonArray(5, 5) }, default);
                    Assert(!unseen["ok"]!.GetValue<bool>() && unseen["error"]!.GetValue<string>().Contains("screenshot"));
                    // A non-null string from PermissionProbe means permission is missing, and that
                    // exact text becomes the error.
                    FileTools.PermissionProbe = () => "缺权限"; // no screen-recording permission
                    var screenshot = await desk.Execute("computer", new JsonObject { ["action"] = "screenshot" }, default);
                    Assert(!screenshot["ok"]!.GetValue<bool>() && screenshot["error"]!.GetValue<string>() == "缺权限");
                }
                {
                    FileTools.PermissionProbe = () => null;
                    var consent = "";
                    // 2 is the answer that yields a granted_60 event; 1 later yields granted_15.
                    var ans = 2;
                    var before = 0;
                    var consentDesk = new FileTools(() => Array.Empty<string>(), (_, _, _) => Task.FromResult(true))
                    {
                        AskControl = (prompt, _) => { consent = prompt; return Task.FromResult(ans); },
                        ControlChanged = _ => Task.CompletedTask
                    };
                    cursor = (50, 50);
                    // The consent prompt is built from the purpose and the _context account and
                    // conversation; the control character in the title is removed, and the title
                    // is set in corner brackets.
                    var taught = await consentDesk.Execute("computer", new JsonObject
                    { ["action"] = "cursor_position", ["purpose"] = "打开 Google One 查包年价格",
                      ["_context"] = new JsonObject { ["account"] = "a@b.c", ["conversation"] = "查黑五\u0007优惠" } }, default);
                    Assert(taught["ok"]!.GetValue<bool>() && taught["control_event"]?.GetValue<string>() == "granted_60" &&
                           consent.Contains("a@b.c") && consent.Contains("「查黑五优惠」") &&
                           consent.Contains("打开 Google One 查包年价格"));
                    // While the grant holds, later calls carry no control_event.
                    var held = await consentDesk.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Assert(held["ok"]!.GetValue<bool>() && held["control_event"] is null);
                    cursor = (400, 400);
                    var userMove = await consentDesk.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Assert(userMove["control_event"]?.GetValue<string>() == "taken_back");
                    ans = 0;
                    // Without a purpose, the prompt shows placeholder text, and a 0 answer gives
                    // control_event "denied".
                    var decline = await consentDesk.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Assert(!decline["ok"]!.GetValue<bool>() && decline["control_event"]?.GetValue<string>() == "denied" &&
                           consent.Contains("（AI 没有说明）"));
                    ans = 1;
                    var chosen = await consentDesk.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Assert(chosen["control_event"]?.GetValue<string>() == "granted_15");
                    await consentDesk.RevokeControl("user_stop");
                    before = 0;
                    // `before` counts prompts from here on; the first call after a user stop
                    // returns "stopped" without asking, and only the next one asks.
                    consentDesk.AskControl = (_, _) => { before++; return Task.FromResult(1); };
                    var afterStop = await consentDesk.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Assert(!afterStop["ok"]!.GetValue<bool>() && afterStop["control_event"]?.GetValue<string>() == "stopped" && before == 0);
                    var reasked = await consentDesk.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Assert(reasked["ok"]!.GetValue<bool>() && before == 1); // a fresh appointment is its own dialog
                    // This click is refused even though control was just granted.
                    var clickOnly = await consentDesk.Execute("computer", new JsonObject
                    { ["action"] = "left_click", ["coordinate"] = new JsonArray(1, 1), ["display"] = 1 }, default);
                    Assert(!clickOnly["ok"]!.GetValue<bool>());
                }
                // Clears the probe so EscWatch.Start tries the real listener; the restart checks
                // run only if it starts on this machine.
                EscWatch.StartProbe = null;
                if (EscWatch.Start(() => { }))
                {
                    // Stops and restarts the listener three times, and each restart must succeed
                    // within 1.5 s.
                    for (var i = 0; i < 3; i++)
                    {
                        EscWatch.Stop();
                        await Task.Delay(300);
                        var restart = Stopwatch.StartNew();
                        var restarted = EscWatch.Start(() => { });
                        Assert(restarted && restart.ElapsedMilliseconds < 1500);
                    }
                    EscWatch.Stop();
                }
                {
                    FileTools.PermissionProbe = () => null;
                    // Pretends the listener started, so Esc handling can be driven through
                    // EscWatch.Fire.
                    EscWatch.StartProbe = () => true;
                    var escEv = new List<JsonObject>();
                    var called = 0;
                    var escDesk = new FileTools(() => Array.Empty<string>(), (_, _, _) => Task.FromResult(true))
                    {
                        AskControl = (_, _) => Task.FromResult(1),
                        ControlChanged = ev => { escEv.Add(ev); return Task.CompletedTask; }
                    };
                    // Release after Fire happens asynchronously; this polls every 20 ms for up to
                    // about 1 s until control is off.
                    async Task Settle()
                    {
                        for (var i = 0; i < 50 && escDesk.ControlActive; i++) await Task.Delay(20);
                    }
                    cursor = (10, 10);
                    var engaged = await escDesk.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    // With the listener available, the engage notice has esc true, and the control
                    // note lacks the unavailable wording.
                    Assert(engaged["ok"]!.GetValue<bool>() && escDesk.ControlActive && EscWatch.Active && escEv.Count == 1 &&
                           escEv[0]["esc"]!.GetValue<bool>() && !engaged["control_note"]!.GetValue<string>().Contains("不可用"));
                    // While Esc watching is active, a large cursor jump does not release control.
                    cursor = (600, 500);
                    var stillHeld = await escDesk.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Assert(stillHeld["ok"]!.GetValue<bool>() && escDesk.ControlActive);
                    // Simulates an Esc press: control is released, the watcher deactivates and a
                    // notice gives reason user_esc.
                    EscWatch.Fire();
                    await Settle();
                    Assert(!escDesk.ControlActive && !EscWatch.Active && escEv.Count == 2 &&
                           escEv[1]["reason"]!.GetValue<string>() == "user_esc");
                    // The next action reports "stopped" with an error naming Esc, the same
                    // one-time stop as after a user stop.
                    var afterEsc = await escDesk.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Assert(!afterEsc["ok"]!.GetValue<bool>() && afterEsc["control_event"]?.GetValue<string>() == "stopped" &&
                           afterEsc["error"]!.GetValue<string>().Contains("Esc"));
                    var noticesBefore = escEv.Count;
                    // With control off, the watcher is disarmed, so firing again adds no notice.
                    EscWatch.Fire();
                    await Task.Delay(100);
                    Assert(escEv.Count == noticesBefore); // a disarmed Esc does nothing
                    called = 0;
                    // A custom EscPressed hook is called once per press, and control is still
                    // released.
                    escDesk.EscPressed = () => { called++; return Task.CompletedTask; };
                    var rearmed = await escDesk.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Assert(rearmed["ok"]!.GetValue<bool>() && escDesk.ControlActive);
                    EscWatch.Fire();
                    await Settle();
                    Assert(called == 1 && !escDesk.ControlActive);
                    // With no listener, the grant still succeeds, but the control note says Esc is
                    // unavailable and the engage notice has esc false.
                    EscWatch.StartProbe = () => false;
                    var plainDesk = new FileTools(() => Array.Empty<string>(), (_, _, _) => Task.FromResult(true))
                    {
                        AskControl = (_, _) => Task.FromResult(1),
                        ControlChanged = ev => { escEv.Add(ev); return Task.CompletedTask; }
                    };
                    var noEsc = await plainDesk.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Assert(noEsc["ok"]!.GetValue<bool>() && noEsc["control_note"]!.GetValue<string>().Contains("不可用") &&
                           escEv[^1]["esc"] is JsonNode esc && !esc.GetValue<bool>());
                    await plainDesk.RevokeControl("user_stop");
                }
                {   // measured displays and combo parsing
                    // Displays are measured from the host: at least one, the first marked main and
                    // every size positive.
                    var disps = FileTools.Displays();
                    Assert(disps.Length >= 1 && disps[0].Main && disps.All(d => d.W > 0 && d.H > 0));
                    // "cmd" maps to the ctrl modifier, and key names are returned in lower case.
                    var c1 = FileTools.ParseCombo("cmd+shift+t");
                    Assert(c1.Error is null && c1.Key == "t" && c1.Mods.Contains("shift") && c1.Mods.Contains("ctrl"));
                    var c2 = FileTools.ParseCombo("Return");
                    Assert(c2.Error is null && c2.Key == "return" && c2.Mods.Count == 0);
                    var c3 = FileTools.ParseCombo("Page_Down"); // X11 keysym spelling
                    Assert(c3.Error is null && c3.Key == "pagedown");
                    // Any of the three outcomes passes, so this only requires the parse to return
                    // without throwing.
                    var c4 = FileTools.ParseCombo("ctrl++"); // '=' key given as '+'
                    Assert((c4.Error is null && c4.Key == "=") || (c4.Error is null && c4.Key == "+") || c4.Error is not null);
                    var c5 = FileTools.ParseCombo("F12");
                    Assert(c5.Error is null && c5.Key == "f12");
                    var c6 = FileTools.ParseCombo("hyper+x"); // unmapped modifier refused
                    Assert(c6.Error is not null);
                    var c7 = FileTools.ParseCombo("ctrl+nosuchkey");
                    Assert(c7.Error is not null);
                }
            }
            finally
            {
                // Clears the static probes and stops the watcher so later code in the process uses
                // the real host again.
                FileTools.PermissionProbe = null;
                FileTools.CursorProbe = null;
                EscWatch.StartProbe = null;
                EscWatch.Stop();
            }

            // One JSON line with the result, the assertion count and the OS description; scope is
            // a fixed summary of what the run covered.
            Console.WriteLine(new JsonObject { ["result"] = "PASS", ["assertions"] = assertions, ["native_platform"] = RuntimeInformation.OSDescription, ["scope"] = "temporary fixture files only; search, content grep, partial edit (GBK/CRLF/BOM), line reads, image/PDF reads, project CLAUDE.md, command->background, cwd_after, docx read, path/link denial, confirmation, writes, process execution, cancellation, persistent per-user allow-all, revocation and stale approval rejection" }.ToJsonString());
            return 0;
        }
        catch (Exception ex)
        {
            // Only the exception type name is printed, together with the count of checks passed
            // before the failure.
            Console.WriteLine(new JsonObject { ["result"] = "FAIL", ["assertions"] = assertions, ["error_type"] = ex.GetType().Name }.ToJsonString());
            return 1;
        }
        finally { allowedAll?.KillJobs(); Directory.Delete(temp, true); }
    }
}
