/*
 * Runs a self-contained check of the local tool executor. It builds a throwaway folder with an
 * allowed root and a sibling folder outside it, then drives FileTools.Execute with tool names and
 * JSON arguments and asserts on the JSON each call returns. Approval, outside-folder, per-job and
 * control-consent callbacks are lambdas over local variables, so changing a flag between calls
 * changes what the next call may do. Static probes on FileTools and EscWatch stand in for cursor,
 * focus, input, screenshot and permission access during the computer-control checks, and a finally
 * block clears them. The outcome is printed as one JSON line and returned as exit code 0 or 1,
 * after which the folder is deleted and jobs left on the main job executor are killed.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Writer;

namespace CockpitLocal;

/// <summary>
/// --test: local executor checks inside the executable. Works offline and reverts everything
/// on completion: report JSON goes to stdout, PASS remains a human-facing UX statement.
/// </summary>
internal static partial class AgentTests
{
    /// <summary>
    /// Returns 0 when every check passes and 1 at the first failed check or exception, and reports
    /// the count of passed checks either way. Checks run strictly in order, and many depend on
    /// state that earlier ones left behind, such as file contents, the approve and grant flags, the
    /// shared roots array and the shared jobs folder.
    /// </summary>
    public static async Task<int> Run()
    {
        // A fresh GUID in "N" form keeps concurrent or leftover runs from sharing a folder.
        // Everything created below lives under it, so the final recursive delete removes it all.
        var dir = Path.Combine(Path.GetTempPath(), "cockpit-local-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // Only "allowed" is handed to the executors as a root. "outside" is its sibling and is
        // used to prove that paths beyond the roots are refused or need separate consent.
        var root = Path.Combine(dir, "allowed");
        var outside = Path.Combine(dir, "outside");
        Directory.CreateDirectory(root);
        Directory.CreateDirectory(outside);
        // Counts passed checks, plus the number returned by ApprovalTests.Run, for the final
        // report.
        var assertions = 0;
        // Declared outside both try blocks so the outer finally can still kill jobs when a check
        // throws midway.
        FileTools? jobs = null;

        // CallerLineNumber fills line with the source line of the calling Check, so the failure
        // message points at the failing check. A failure throws instead of returning, which skips
        // every remaining check and lands in the FAIL report.
        void Check(bool condition, [CallerLineNumber] int line = 0)
        {
            if (!condition) throw new InvalidOperationException($"check failed at line {line}");
            assertions++;
        }

        // Shorthand used by the input checks. A result with no "ok" member makes GetValue run on
        // null and throw, which also ends the run as FAIL.
        static bool Ok(JsonObject result) => result["ok"].GetValue<bool>();

        try
        {
            // The inner try turns any exception into the FAIL report, and the outer finally cleans
            // up after both outcomes.
            try
            {
                // File names with non-ASCII characters exercise path handling and the wildcard
                // search below.
                var text = Path.Combine(root, "出库说明.txt");
                var docx = Path.Combine(root, "得物超卖出库单.docx");
                await File.WriteAllTextAsync(text, "sample file");
                await File.WriteAllTextAsync(Path.Combine(outside, "private.txt"), "outside");
                // A .docx is a ZIP package. This one holds only word/document.xml with a single
                // text run, which is enough for read_file to extract the fixture marker that the
                // read check looks for.
                using (var zip = ZipFile.Open(docx, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
                {
                    writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>超卖得物出库 fixture-marker-731</w:t></w:r></w:p></w:body></w:document>");
                }

                // roots is captured by the root-provider lambda. Reassigning it later, as the
                // revoking executor does, changes what every executor built on this lambda sees.
                var roots = new[] { root };
                // The approval callback reads approve on every call. The tests set it before
                // write, command and edit calls to choose between refusal and success.
                var approve = false;
                var prompts = 0;
                // Constructor arguments as these tests use them: a root provider, a general
                // approval callback, an outside-folder consent callback, a per-job approval
                // callback and a jobs folder. With the third argument null, the outside read below
                // is simply refused.
                var tools = new FileTools(() => roots, (_, _, _) => { prompts++; return Task.FromResult(approve); }, null, null, null);

                // The list_roots result is kept in info and checked again much later for its
                // machine section.
                var info = await tools.Execute("list_roots", new JsonObject(), default);
                Check(info["ok"].GetValue<bool>());

                // The pattern matches the .docx but not the .txt, whose extension does not start
                // with doc. Exactly one file is therefore expected, reported by its canonical
                // path.
                var found = await tools.Execute("search_files", new JsonObject { ["pattern"] = "*出库*.doc*" }, default);
                Check((found["files"] as JsonArray)?.Count == 1);
                Check(found["files"][0]["path"].GetValue<string>() == FileTools.Canonical(docx, false));

                var read = await tools.Execute("read_file", new JsonObject { ["path"] = docx }, default);
                Check(read["text"].GetValue<string>().Contains("fixture-marker-731"));

                // This executor has no consent callback, so a file in the sibling folder fails
                // outright.
                var denied = await tools.Execute("read_file", new JsonObject { ["path"] = Path.Combine(outside, "private.txt") }, default);
                Check(!denied["ok"].GetValue<bool>());

                // Approval always answers false here, yet the read succeeds: reading inside a root
                // is expected to need no approval.
                var readOnly = new FileTools(() => new[] { root }, (_, _, _) => Task.FromResult(false), null, null, null);
                read = await readOnly.Execute("read_file", new JsonObject { ["path"] = text }, default);
                Check(read["ok"].GetValue<bool>());

                // asked records every folder shown to the consent callback, and grant decides its
                // answer. Together they let the checks below count prompts exactly.
                var asked = new List<string>();
                var grant = false;
                var guarded = new FileTools(() => new[] { root }, (_, _, _) => Task.FromResult(false),
                    (path, _, _) => { asked.Add(path); return Task.FromResult(grant); }, null, null);

                denied = await guarded.Execute("read_file", new JsonObject { ["path"] = Path.Combine(outside, "private.txt") }, default);
                // The consent prompt names the canonical containing folder, not the file itself.
                Check(!denied["ok"].GetValue<bool>() && asked.Count == 1 && asked[0] == FileTools.Canonical(outside, false));

                grant = true;
                read = await guarded.Execute("read_file", new JsonObject { ["path"] = Path.Combine(outside, "private.txt") }, default);
                // With grant true the same file reads, and the prompt count rises to 2.
                Check(read["ok"].GetValue<bool>() && read["text"].GetValue<string>() == "outside" && asked.Count == 2);

                grant = false;
                // Setting grant back to false refuses again and asks a third time. An earlier yes
                // is therefore not expected to carry over to later calls.
                denied = await guarded.Execute("read_file", new JsonObject { ["path"] = Path.Combine(outside, "private.txt") }, default);
                Check(!denied["ok"].GetValue<bool>() && asked.Count == 3);

                // search_files with a path outside the roots goes through the same consent, asked
                // for the outside folder itself.
                found = await guarded.Execute("search_files", new JsonObject { ["path"] = outside, ["pattern"] = "*.txt" }, default);
                Check(!found["ok"].GetValue<bool>() && asked.Count == 4 && asked[3] == FileTools.Canonical(outside, false));

                // A .env file outside the roots is refused without any prompt. asked stays at 4,
                // so the refusal comes before consent is asked.
                await File.WriteAllTextAsync(Path.Combine(outside, ".env"), "fixture");
                denied = await guarded.Execute("read_file", new JsonObject { ["path"] = Path.Combine(outside, ".env") }, default);
                Check(!denied["ok"].GetValue<bool>() && asked.Count == 4);

                // A directory link inside the root that points at the outside folder must not give
                // a way out. Reading through it fails even though the literal path lies under the
                // root.
                Directory.CreateSymbolicLink(Path.Combine(root, "escape"), outside);
                denied = await tools.Execute("read_file", new JsonObject { ["path"] = Path.Combine(root, "escape", "private.txt") }, default);
                Check(!denied["ok"].GetValue<bool>());

                // A .env file is refused even inside an allowed root.
                await File.WriteAllTextAsync(Path.Combine(root, ".env"), "fixture-not-a-secret");
                denied = await tools.Execute("read_file", new JsonObject { ["path"] = Path.Combine(root, ".env") }, default);
                Check(!denied["ok"].GetValue<bool>());

                // approve is still false, so the write is refused and the file keeps its content.
                denied = await tools.Execute("write_file", new JsonObject { ["path"] = text, ["content"] = "not approved" }, default);
                Check(!denied["ok"].GetValue<bool>() && File.ReadAllText(text) == "sample file");

                approve = true;
                var written = await tools.Execute("write_file", new JsonObject { ["path"] = text, ["content"] = "approved fixture" }, default);
                Check(written["ok"].GetValue<bool>() && File.ReadAllText(text) == "approved fixture");

                // This approval callback rewrites the file itself before saying yes. The write
                // must then fail and leave the concurrent content in place rather than overwrite a
                // change made while approval was pending.
                var racing = new FileTools(() => roots, (_, _, _) => { File.WriteAllText(text, "concurrent change"); return Task.FromResult(true); }, null, null, null);
                written = await racing.Execute("write_file", new JsonObject { ["path"] = text, ["content"] = "would overwrite" }, default);
                Check(!written["ok"].GetValue<bool>() && File.ReadAllText(text) == "concurrent change");

                approve = false;
                // Commands need approval too. With approve false, nothing runs.
                denied = await tools.Execute("run_command", new JsonObject { ["command"] = "echo forbidden", ["cwd"] = root }, default);
                Check(!denied["ok"].GetValue<bool>());

                approve = true;
                var run = await tools.Execute("run_command", new JsonObject { ["command"] = "echo local-command-fixture", ["cwd"] = root }, default);
                Check(run["ok"].GetValue<bool>() && run["stdout"].GetValue<string>().Contains("local-command-fixture"));

                // The command writes non-ASCII text to stdout and a line to stderr, then exits
                // with 7. A nonzero exit is reported as not ok, with exit_code 7 and both streams
                // captured separately.
                run = await tools.Execute("run_command", new JsonObject
                {
                    ["command"] = "[Console]::Out.WriteLine('中文输出'); [Console]::Error.WriteLine('fixture-stderr'); exit 7",
                    ["cwd"] = root
                }, default);
                Check(!run["ok"].GetValue<bool>() && run["exit_code"].GetValue<int>() == 7);
                Check(run["stdout"].GetValue<string>().Contains("中文输出") && run["stderr"].GetValue<string>().Contains("fixture-stderr"));

                // The token fires after 250 ms, well before the 15-second sleep ends, and the
                // cancelled command must come back as not ok.
                using (var cts = new CancellationTokenSource(250))
                {
                    run = await tools.Execute("run_command", new JsonObject { ["command"] = "Start-Sleep -Seconds 15", ["cwd"] = root }, cts.Token);
                    Check(!run["ok"].GetValue<bool>());
                }

                // Job commands differ by platform: PowerShell statements on Windows and sh syntax
                // elsewhere.
                var windows = OperatingSystem.IsWindows();
                // each answers the per-job approval callback, and eachPrompts counts its calls.
                // The general approval here always says yes, so only the per-job answer decides.
                var each = false;
                var eachPrompts = 0;
                jobs = new FileTools(() => roots, (_, _, _) => Task.FromResult(true), null,
                    (_, _, _) => { eachPrompts++; return Task.FromResult(each); }, Path.Combine(dir, "jobs"));

                // The per-job callback refuses this start after exactly one prompt.
                var started = await jobs.Execute("start_job", new JsonObject { ["command"] = "echo denied", ["cwd"] = root }, default);
                Check(!started["ok"].GetValue<bool>() && eachPrompts == 1);

                each = true;
                // The job prints a line, sleeps 300 ms and exits with 3, giving a known exit code
                // and known log text to check.
                started = await jobs.Execute("start_job", new JsonObject
                {
                    ["command"] = windows
                        ? "[Console]::Out.WriteLine('job-fixture-中文'); Start-Sleep -Milliseconds 300; exit 3"
                        : "printf 'job-fixture-中文\n'; sleep 0.3; exit 3",
                    ["cwd"] = root
                }, default);
                Check(started["ok"].GetValue<bool>() && started["job_id"].GetValue<string>().Length > 0 && eachPrompts == 2);
                var jobId = started["job_id"].GetValue<string>();

                // wait_seconds lets job_status wait up to 30 seconds. The check expects state
                // exited, exit code 3 and the printed line in log_tail.
                var status = await jobs.Execute("job_status", new JsonObject { ["job_id"] = jobId, ["wait_seconds"] = 30 }, default);
                Check(status["state"].GetValue<string>() == "exited" && status["exit_code"].GetValue<int>() == 3
                    && status["log_tail"].GetValue<string>().Contains("job-fixture-中文"));

                // offset and tail_chars page through the log. Offset 0 with 5 characters returns
                // "job-f" and next_offset 5, which is the position for the following read.
                status = await jobs.Execute("job_status", new JsonObject { ["job_id"] = jobId, ["offset"] = 0, ["tail_chars"] = 5 }, default);
                Check(status["log"].GetValue<string>() == "job-f" && status["next_offset"].GetValue<long>() == 5L);

                var sleep = windows ? "Start-Sleep -Seconds 60" : "sleep 60";
                started = await jobs.Execute("start_job", new JsonObject { ["command"] = sleep, ["cwd"] = root }, default);
                var longJob = started["job_id"].GetValue<string>();
                // Waiting one second on a 60-second sleep still reports running. stop_job must
                // then report stopped.
                status = await jobs.Execute("job_status", new JsonObject { ["job_id"] = longJob, ["wait_seconds"] = 1 }, default);
                Check(status["state"].GetValue<string>() == "running");
                status = await jobs.Execute("stop_job", new JsonObject { ["job_id"] = longJob }, default);
                Check(status["state"].GetValue<string>() == "stopped");

                // Three more sleepers start while the stopped one no longer runs. A fourth
                // concurrent start is expected to be refused.
                for (var i = 0; i < 3; i++)
                {
                    started = await jobs.Execute("start_job", new JsonObject { ["command"] = sleep, ["cwd"] = root }, default);
                    Check(started["ok"].GetValue<bool>());
                }
                started = await jobs.Execute("start_job", new JsonObject { ["command"] = sleep, ["cwd"] = root }, default);
                Check(!started["ok"].GetValue<bool>());

                // job_status without a job_id lists every job. The exit-3 job, the stopped sleeper
                // and the three accepted sleepers make 5, and the refused starts add none.
                var all = await jobs.Execute("job_status", new JsonObject(), default);
                Check((all["jobs"] as JsonArray).Count == 5);
                // KillJobs is the same call the outer finally makes. Afterwards, no listed job may
                // still be running.
                jobs.KillJobs();
                all = await jobs.Execute("job_status", new JsonObject(), default);
                Check((all["jobs"] as JsonArray).All(j => j["state"].GetValue<string>() != "running"));

                // An unknown id yields an error result, not an empty status.
                var missing = await jobs.Execute("job_status", new JsonObject { ["job_id"] = "nope" }, default);
                Check(!missing["ok"].GetValue<bool>());

                // TestTracker fills tracked with the ids of started jobs and ended with their end
                // records, as the checks below read them.
                var ended = new List<JsonObject>();
                var tracked = new List<string>();
                var trackedTools = new FileTools(() => roots, (_, _, _) => Task.FromResult(true), null,
                    (_, _, _) => Task.FromResult(true), Path.Combine(dir, "jobs"))
                {
                    Tracker = new TestTracker(tracked, ended)
                };
                started = await trackedTools.Execute("start_job", new JsonObject
                {
                    ["command"] = windows ? "[Console]::Out.WriteLine('tracked-tail'); exit 4" : "printf 'tracked-tail\n'; exit 4",
                    ["cwd"] = root
                }, default);
                var trackedId = started["job_id"].GetValue<string>();
                await trackedTools.Execute("job_status", new JsonObject { ["job_id"] = trackedId, ["wait_seconds"] = 30 }, default);
                // The end record can arrive after job_status returns, so the test polls up to 50
                // times at 100 ms, about five seconds.
                for (var i = 0; i < 50 && ended.Count == 0; i++) await Task.Delay(100);
                // The end record carries the job id, state exited, exit code 4, the log tail and a
                // non-negative elapsed_seconds.
                Check(tracked.Contains(trackedId) && ended.Count == 1 && ended[0]["job_id"].GetValue<string>() == trackedId
                    && ended[0]["state"].GetValue<string>() == "exited" && ended[0]["exit_code"].GetValue<int>() == 4
                    && ended[0]["log_tail"].GetValue<string>().Contains("tracked-tail")
                    && ended[0]["elapsed_seconds"].GetValue<int>() >= 0);

                started = await trackedTools.Execute("start_job", new JsonObject { ["command"] = sleep, ["cwd"] = root }, default);
                var stoppedId = started["job_id"].GetValue<string>();
                // Killing a running job through KillJobs is reported as state stopped with reason
                // disconnect.
                trackedTools.KillJobs();
                for (var i = 0; i < 50 && ended.Count < 2; i++) await Task.Delay(100);
                Check(ended.Count == 2 && ended[1]["job_id"].GetValue<string>() == stoppedId
                    && ended[1]["state"].GetValue<string>() == "stopped" && ended[1]["reason"].GetValue<string>() == "disconnect");
                // The extra pause shows that each job ends exactly once: no late duplicate record
                // appears.
                await Task.Delay(300);
                Check(ended.Count == 2);

                // JobEvents keeps end records per user in this folder. Each check builds a new
                // instance to prove the data survives a reload.
                var store = Path.Combine(dir, "store");
                Directory.CreateDirectory(store);
                var events = new JobEvents(store, "user-a");
                events.Ended(new JsonObject { ["job_id"] = "j1", ["state"] = "exited" });
                events.Ended(new JsonObject { ["job_id"] = "j2", ["state"] = "stopped" });
                // Recording j2 twice still yields one record, so Take returns 2 for user-a.
                // user-b, with nothing stored, gets null rather than an empty list.
                events.Ended(new JsonObject { ["job_id"] = "j2", ["state"] = "stopped" });
                Check(new JobEvents(store, "user-a").Take().Count == 2 && new JobEvents(store, "user-b").Take() == null);
                // Ack removes the listed ids, so a reload then holds only j2.
                events.Ack(new JsonArray("j1"));
                var reloaded = new JobEvents(store, "user-a");
                Check(reloaded.Take().Count == 1 && reloaded.Take()[0]["job_id"].GetValue<string>() == "j2");
                // Records j3 as started by this very test process ten minutes ago. CleanupOrphans
                // must leave the running process alone, which HasExited confirms.
                events.Started("j3", Environment.ProcessId, DateTime.UtcNow.AddMinutes(-10));
                new JobEvents(store, "user-a").CleanupOrphans();
                Check(!Process.GetCurrentProcess().HasExited);
                // Corrupting every stored events file must not throw; Take then returns null.
                foreach (var file in Directory.GetFiles(store, "job-events-*.json"))
                {
                    File.WriteAllText(file, "{broken");
                }
                Check(new JobEvents(store, "user-a").Take() == null);
                // Checks the machine section of the list_roots result captured at the start.
                Check(info["machine"]["cpus"].GetValue<int>() > 0 && info["machine"]["background_jobs"].GetValue<bool>());

                // A target folder, a node_modules folder, a binary file and a note in a legacy
                // code page set up the grep defaults. The marker appears in four files, but only
                // the plain Java source should count.
                var src = Path.Combine(root, "src");
                Directory.CreateDirectory(Path.Combine(src, "target"));
                Directory.CreateDirectory(Path.Combine(root, "node_modules"));
                var java = Path.Combine(src, "Order.java");
                await File.WriteAllTextAsync(java, "class Order {\n  boolean force = false; // grep-marker-519\n  int qty;\n}\n");
                await File.WriteAllTextAsync(Path.Combine(src, "target", "Gen.java"), "grep-marker-519 generated");
                await File.WriteAllTextAsync(Path.Combine(root, "node_modules", "x.js"), "grep-marker-519");
                await File.WriteAllBytesAsync(Path.Combine(src, "blob.bin"), new byte[] { 0, 1, 2 }.Concat(Encoding.UTF8.GetBytes("grep-marker-519")).ToArray());
                // CodePagesEncodingProvider supplies legacy code pages that .NET does not include
                // by default. The note is written in this encoding with CRLF line ends, so later
                // reads and edits must decode and keep it.
                var gbk = CodePagesEncodingProvider.Instance.GetEncoding(54936);
                var note = Path.Combine(src, "说明.txt");
                await File.WriteAllBytesAsync(note, gbk.GetBytes("第一行\r\n确认入仓 旧规则\r\n"));

                approve = true;
                // Default grep skips target, node_modules and the binary blob, so one match is
                // expected. It is shown with the file's canonical path and the "  2: " prefix of
                // its second line.
                var grep = await tools.Execute("grep_files", new JsonObject { ["pattern"] = "grep-marker-519" }, default);
                var output = grep["output"].GetValue<string>();
                Check(grep["ok"].GetValue<bool>() && grep["matches"].GetValue<int>() == 1
                    && output.Contains(FileTools.Canonical(java, false)) && output.Contains("  2: "));

                // ignore_case with a *.java glob finds the one match, and the next call shows that
                // matching is case-sensitive by default.
                grep = await tools.Execute("grep_files", new JsonObject { ["pattern"] = "GREP-MARKER", ["ignore_case"] = true, ["glob"] = "*.java" }, default);
                Check(grep["matches"].GetValue<int>() == 1);

                grep = await tools.Execute("grep_files", new JsonObject { ["pattern"] = "GREP-MARKER" }, default);
                Check(grep["matches"].GetValue<int>() == 0);

                // regex enables the \s+ pattern, and path limits the search to src.
                grep = await tools.Execute("grep_files", new JsonObject { ["pattern"] = "boolean\\s+force", ["regex"] = true, ["path"] = src }, default);
                Check(grep["matches"].GetValue<int>() == 1);

                // Naming the target folder as the path searches it, even though default searches
                // skip it.
                grep = await tools.Execute("grep_files", new JsonObject { ["pattern"] = "grep-marker-519", ["path"] = Path.Combine(src, "target") }, default);
                Check(grep["matches"].GetValue<int>() == 1);

                // The legacy-encoded note is decoded, so the non-ASCII pattern matches its second
                // line and the output shows that line's text.
                grep = await tools.Execute("grep_files", new JsonObject { ["pattern"] = "确认入仓" }, default);
                Check(grep["matches"].GetValue<int>() == 1 && grep["output"].GetValue<string>().Contains("  2: 确认入仓 旧规则"));

                // An unbalanced parenthesis is an invalid regex and must yield an error result,
                // not an exception.
                grep = await tools.Execute("grep_files", new JsonObject { ["pattern"] = "(", ["regex"] = true }, default);
                Check(!grep["ok"].GetValue<bool>());

                // Grep outside the roots asks for consent once and fails, because grant is still
                // false.
                asked.Clear();
                grep = await guarded.Execute("grep_files", new JsonObject { ["pattern"] = "outside", ["path"] = outside }, default);
                Check(!grep["ok"].GetValue<bool>() && asked.Count == 1);

                // Edits need approval: refused with approve false, and the file stays unchanged.
                approve = false;
                var edit = await tools.Execute("edit_file", new JsonObject
                {
                    ["path"] = java, ["old_string"] = "boolean force = false;", ["new_string"] = "boolean force = true;"
                }, default);
                Check(!edit["ok"].GetValue<bool>() && File.ReadAllText(java).Contains("force = false"));

                approve = true;
                edit = await tools.Execute("edit_file", new JsonObject
                {
                    ["path"] = java, ["old_string"] = "boolean force = false;", ["new_string"] = "boolean force = true;"
                }, default);
                // The result reports the line of the first replacement, here the second, and the
                // rest of the file must be byte-identical.
                Check(edit["ok"].GetValue<bool>() && edit["line"].GetValue<int>() == 2
                    && File.ReadAllText(java) == "class Order {\n  boolean force = true; // grep-marker-519\n  int qty;\n}\n");

                // An old_string that does not occur is an error.
                edit = await tools.Execute("edit_file", new JsonObject { ["path"] = java, ["old_string"] = "not-there", ["new_string"] = "x" }, default);
                Check(!edit["ok"].GetValue<bool>());

                // "a();" now occurs twice. Without replace_all the edit is refused, the error
                // names the count, and the file stays untouched.
                await File.WriteAllTextAsync(java, "a();\nb();\na();\n");
                edit = await tools.Execute("edit_file", new JsonObject { ["path"] = java, ["old_string"] = "a();", ["new_string"] = "c();" }, default);
                Check(!edit["ok"].GetValue<bool>() && edit["error"].GetValue<string>().Contains("2 次") && File.ReadAllText(java) == "a();\nb();\na();\n");

                // replace_all replaces both occurrences and reports 2.
                edit = await tools.Execute("edit_file", new JsonObject
                {
                    ["path"] = java, ["old_string"] = "a();", ["new_string"] = "c();", ["replace_all"] = true
                }, default);
                Check(edit["replacements"].GetValue<int>() == 2 && File.ReadAllText(java) == "c();\nb();\nc();\n");

                // old_string uses \n while the file has CRLF. The edit must still match and must
                // write back CRLF in the same code page, checked byte for byte.
                edit = await tools.Execute("edit_file", new JsonObject
                {
                    ["path"] = note, ["old_string"] = "第一行\n确认入仓 旧规则", ["new_string"] = "第一行\n确认入仓 新规则"
                }, default);
                Check(edit["ok"].GetValue<bool>() && File.ReadAllBytes(note).AsSpan().SequenceEqual(gbk.GetBytes("第一行\r\n确认入仓 新规则\r\n")));

                // A UTF-8 file with a byte order mark must keep its three mark bytes after the
                // edit.
                var bom = Path.Combine(src, "bom.txt");
                await File.WriteAllBytesAsync(bom, new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("中文 old")).ToArray());
                edit = await tools.Execute("edit_file", new JsonObject { ["path"] = bom, ["old_string"] = "old", ["new_string"] = "new" }, default);
                Check(File.ReadAllBytes(bom).SequenceEqual(new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("中文 new"))));

                // As with the racing write, the file changes while approval is pending. The edit
                // must fail without touching the new content.
                var staleEditor = new FileTools(() => roots, (_, _, _) => { File.WriteAllText(java, "changed meanwhile"); return Task.FromResult(true); }, null, null, null);
                edit = await staleEditor.Execute("edit_file", new JsonObject { ["path"] = java, ["old_string"] = "b();", ["new_string"] = "d();" }, default);
                Check(!edit["ok"].GetValue<bool>() && File.ReadAllText(java) == "changed meanwhile");

                // Unix only: an edit must keep the owner execute bit on a script.
                if (!windows)
                {
                    var script = Path.Combine(root, "run.sh");
                    await File.WriteAllTextAsync(script, "echo old\n");
                    File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                    edit = await tools.Execute("edit_file", new JsonObject { ["path"] = script, ["old_string"] = "old", ["new_string"] = "new" }, default);
                    Check(edit["ok"].GetValue<bool>() && (File.GetUnixFileMode(script) & UnixFileMode.UserExecute) != 0
                        && File.ReadAllText(script) == "echo new\n");
                }

                // .env stays off limits for edits, as it is for reads.
                edit = await tools.Execute("edit_file", new JsonObject
                {
                    ["path"] = Path.Combine(root, ".env"), ["old_string"] = "fixture", ["new_string"] = "x"
                }, default);
                Check(!edit["ok"].GetValue<bool>());

                await File.WriteAllTextAsync(java, string.Join("\n", Enumerable.Range(1, 50).Select(i => "line " + i)));
                var lines = await tools.Execute("read_file", new JsonObject { ["path"] = java, ["start_line"] = 10, ["line_count"] = 3 }, default);
                Check(lines["text"].GetValue<string>() == "10\tline 10\n11\tline 11\n12\tline 12\n"
                    && lines["next_line"].GetValue<int>() == 13 && lines["total_lines"].GetValue<int>() == 50);

                // read_file decodes the legacy-encoded note, which now holds the edited text.
                lines = await tools.Execute("read_file", new JsonObject { ["path"] = note }, default);
                Check(lines["text"].GetValue<string>().Contains("确认入仓 新规则"));

                approve = true;
                // The space in the folder name tests quoting. cwd_after reports the canonical
                // folder the shell ended in and is compared case-insensitively on Windows.
                var subDir = Path.Combine(root, "sub dir");
                Directory.CreateDirectory(subDir);
                run = await tools.Execute("run_command", new JsonObject
                {
                    ["command"] = windows ? "Set-Location 'sub dir'; Write-Output moved" : "cd 'sub dir' && echo moved",
                    ["cwd"] = root
                }, default);
                Check(run["ok"].GetValue<bool>() && string.Equals(run["cwd_after"]?.GetValue<string>(), FileTools.Canonical(subDir, false),
                    windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));

                // Exit code 5 from a child shell is passed through as not ok with exit_code 5.
                run = await tools.Execute("run_command", new JsonObject
                {
                    ["command"] = windows ? "cmd /c exit 5" : "sh -c 'exit 5'",
                    ["cwd"] = root
                }, default);
                Check(!run["ok"].GetValue<bool>() && run["exit_code"].GetValue<int>() == 5);

                // RunLimit is static and shared by all executors. Shortening it to 3 seconds lets
                // a 6-second command overrun; the finally sets it to 85 seconds again.
                FileTools.RunLimit = TimeSpan.FromSeconds(3);
                try
                {
                    // The command outlives the limit, so the call returns ok with
                    // moved_to_background, the output so far and a job id, while the command keeps
                    // running.
                    run = await tools.Execute("run_command", new JsonObject
                    {
                        ["command"] = windows
                            ? "Write-Output first-line; Start-Sleep -Seconds 6; Write-Output bg-done"
                            : "echo first-line; sleep 6; echo bg-done",
                        ["cwd"] = root
                    }, default);
                    Check(run["ok"].GetValue<bool>() && (run["moved_to_background"]?.GetValue<bool>() ?? false)
                        && run["stdout_so_far"].GetValue<string>().Contains("first-line"));

                    // The moved command behaves as an ordinary job: job_status waits for it, and
                    // its log has the output printed after the move.
                    var background = await tools.Execute("job_status", new JsonObject
                    {
                        ["job_id"] = run["job_id"].GetValue<string>(), ["wait_seconds"] = 30
                    }, default);
                    Check(background["state"].GetValue<string>() == "exited" && background["log_tail"].GetValue<string>().Contains("bg-done"));

                    var quickEnded = new List<JsonObject>();
                    // This executor has no jobs folder, yet the checks below expect a long command
                    // to move to the background and the tracker to hear of its end.
                    var quickTools = new FileTools(() => roots, (_, _, _) => Task.FromResult(true), null, null, null)
                    {
                        Tracker = new TestTracker(new List<string>(), quickEnded)
                    };
                    var quick = await quickTools.Execute("run_command", new JsonObject
                    {
                        ["command"] = windows ? "Write-Output quick" : "echo quick",
                        ["cwd"] = root
                    }, default);
                    // A command that finishes within the limit has no moved_to_background member
                    // at all.
                    Check(quick["ok"].GetValue<bool>() && quick["moved_to_background"] == null);

                    var late = await quickTools.Execute("run_command", new JsonObject
                    {
                        ["command"] = windows ? "Start-Sleep -Seconds 5; Write-Output late" : "sleep 5; echo late",
                        ["cwd"] = root
                    }, default);
                    Check(late["moved_to_background"]?.GetValue<bool>() ?? false);
                    // Polls up to 100 times at 100 ms, about ten seconds, for the moved command to
                    // end. The record must carry its job id and final output.
                    for (var i = 0; i < 100 && quickEnded.Count == 0; i++) await Task.Delay(100);
                    Check(quickEnded.Count == 1 && quickEnded[0]["job_id"].GetValue<string>() == late["job_id"].GetValue<string>()
                        && quickEnded[0]["log_tail"].GetValue<string>().Contains("late"));
                }
                finally
                {
                    FileTools.RunLimit = TimeSpan.FromSeconds(85);
                }

                // Png supplies a 2000 by 1200 picture, matching the original_width the check
                // expects.
                var shot = Path.Combine(root, "截图.png");
                await File.WriteAllBytesAsync(shot, Png(2000, 1200));
                var image = await tools.Execute("read_file", new JsonObject { ["path"] = shot }, default);
                // Images come back as base64 JPEG scaled to at most 1568 pixels wide, with the
                // original width reported.
                Check(image["ok"].GetValue<bool>() && image["image"]["mime"].GetValue<string>() == "image/jpeg"
                    && image["original_width"].GetValue<int>() == 2000 && image["sent_width"].GetValue<int>() <= 1568);
                var jpeg = Convert.FromBase64String(image["image"]["data"].GetValue<string>());
                // FF D8 is the JPEG start-of-image marker, and a length over 1000 bytes rules out
                // an empty stub.
                Check(jpeg.Length > 1000 && jpeg[0] == 0xFF && jpeg[1] == 0xD8);

                var pdf = Path.Combine(root, "合同.pdf");
                // Pdf builds a two-page document with one text per page. Without a pages argument,
                // both pages' text and total_pages 2 come back.
                await File.WriteAllBytesAsync(pdf, Pdf(new[] { "pdf-marker-842 first page", "page-two-marker-907" }));
                var pdfRead = await tools.Execute("read_file", new JsonObject { ["path"] = pdf }, default);
                var pdfText = pdfRead["text"].GetValue<string>();
                Check(pdfRead["ok"].GetValue<bool>() && pdfRead["total_pages"].GetValue<int>() == 2
                    && pdfText.Contains("pdf-marker-842") && pdfText.Contains("page-two-marker-907"));

                // pages accepts a string such as "2" and returns only that page's text.
                pdfRead = await tools.Execute("read_file", new JsonObject { ["path"] = pdf, ["pages"] = "2" }, default);
                Check(pdfRead["text"].GetValue<string>().Contains("page-two-marker-907") && !pdfRead["text"].GetValue<string>().Contains("pdf-marker-842"));

                // A page number beyond the page count fails.
                pdfRead = await tools.Execute("read_file", new JsonObject { ["path"] = pdf, ["pages"] = 9 }, default);
                Check(!pdfRead["ok"].GetValue<bool>());

                // Three instruction files sit at proj's top level, in its .claude folder and in
                // mod. Reading a file in mod must return all three as project_instructions.
                var proj = Path.Combine(root, "proj");
                Directory.CreateDirectory(Path.Combine(proj, ".git"));
                Directory.CreateDirectory(Path.Combine(proj, ".claude"));
                Directory.CreateDirectory(Path.Combine(proj, "mod"));
                await File.WriteAllTextAsync(Path.Combine(proj, "CLAUDE.md"), "root-rule-301");
                await File.WriteAllTextAsync(Path.Combine(proj, ".claude", "CLAUDE.md"), "dot-claude-rule-302");
                await File.WriteAllTextAsync(Path.Combine(proj, "mod", "CLAUDE.md"), "mod-rule-303");
                var source = Path.Combine(proj, "mod", "A.java");
                await File.WriteAllTextAsync(source, "class A{}");

                var withNotes = await tools.Execute("read_file", new JsonObject { ["path"] = source }, default);
                var notes = withNotes["project_instructions"] as JsonArray;
                var noteText = string.Concat(notes?.Select(x => x["text"].GetValue<string>()) ?? Array.Empty<string>());
                Check(notes?.Count == 3 && noteText.Contains("root-rule-301") && noteText.Contains("dot-claude-rule-302") && noteText.Contains("mod-rule-303"));

                // A JsonNode can have only one parent, so each use gets a deep copy of the notes
                // already seen instead of reattaching the same array.
                JsonNode KnownInstructions() => notes.DeepClone();

                // Passing the already-seen notes as _known_instructions suppresses them. The grep
                // returns no project_instructions while still finding its match.
                withNotes = await tools.Execute("grep_files", new JsonObject
                {
                    ["pattern"] = "class", ["path"] = Path.Combine(proj, "mod"), ["_known_instructions"] = KnownInstructions()
                }, default);
                Check(withNotes["project_instructions"] == null && withNotes["matches"].GetValue<int>() == 1);

                // After the top-level file changes, only that one file is sent again.
                await File.WriteAllTextAsync(Path.Combine(proj, "CLAUDE.md"), "root-rule-301 v2 changed");
                withNotes = await tools.Execute("read_file", new JsonObject { ["path"] = source, ["_known_instructions"] = KnownInstructions() }, default);
                Check((withNotes["project_instructions"] as JsonArray)?.Count == 1);

                // A file outside proj gets no instructions.
                withNotes = await tools.Execute("read_file", new JsonObject { ["path"] = text }, default);
                Check(withNotes["project_instructions"] == null);

                // This approval callback empties roots before approving. The write must then fail,
                // because the path is no longer inside any root.
                var revoking = new FileTools(() => roots, (_, _, _) => { roots = Array.Empty<string>(); return Task.FromResult(true); }, null, null, null);
                written = await revoking.Execute("write_file", new JsonObject { ["path"] = text, ["content"] = "revoked" }, default);
                Check(!written["ok"].GetValue<bool>());

                // ApprovalTests.Run gets the same temporary folder and returns how many checks it
                // passed.
                assertions += await ApprovalTests.Run(dir);

                // From here on, the computer tool runs against probes: no permission problem, an
                // Esc watch that cannot start, and a cursor read from the local tuple, which later
                // assignments move.
                FileTools.PermissionProbe = () => null;
                EscWatch.StartProbe = () => false;
                var cursor = (10d, 10d);
                FileTools.CursorProbe = () => cursor;
                try
                {
                    var asks = 0;
                    var answer = 0;
                    var controlEvents = new List<JsonObject>();
                    // AskControl returns the user's answer: 0 refuses, while 1 and 2 grant.
                    // ControlChanged collects each control event for the checks.
                    var computer = new FileTools(() => Array.Empty<string>(), (_, _, _) => Task.FromResult(true), null, null, null)
                    {
                        AskControl = (_, _) => { asks++; return Task.FromResult(answer); },
                        ControlChanged = e => { controlEvents.Add(e); return Task.CompletedTask; }
                    };

                    // The first use asks. The refusal leaves control off and emits no event.
                    var act = await computer.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Check(!act["ok"].GetValue<bool>() && asks == 1 && !computer.ControlActive && controlEvents.Count == 0);

                    answer = 1;
                    // A grant turns control on and emits one active event. The next call within
                    // the grant does not ask again.
                    act = await computer.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Check(act["ok"].GetValue<bool>() && act["x"].GetValue<int>() == 10 && asks == 2 && computer.ControlActive
                        && controlEvents.Count == 1 && controlEvents[0]["active"].GetValue<bool>());

                    act = await computer.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Check(act["ok"].GetValue<bool>() && asks == 2);

                    // A 3-pixel cursor drift is tolerated.
                    cursor = (10d, 13d);
                    act = await computer.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Check(act["ok"].GetValue<bool>());

                    // A large cursor move counts as the user taking over. The call fails, control
                    // ends and the event reason is user_moved.
                    cursor = (300d, 200d);
                    act = await computer.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Check(!act["ok"].GetValue<bool>() && act["error"].GetValue<string>().Contains("动了鼠标") && !computer.ControlActive
                        && controlEvents.Count == 2 && controlEvents[1]["reason"].GetValue<string>() == "user_moved");

                    // The next call asks again, a third time, and is granted.
                    act = await computer.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Check(act["ok"].GetValue<bool>() && asks == 3);

                    // The grant at the previous call added event 3, and RevokeControl adds event 4
                    // with its reason.
                    await computer.RevokeControl("user_stop");
                    Check(!computer.ControlActive && controlEvents.Count == 4 && controlEvents[3]["reason"].GetValue<string>() == "user_stop");

                    // Unknown actions fail before any consent prompt.
                    act = await computer.Execute("computer", new JsonObject { ["action"] = "nope" }, default);
                    Check(!act["ok"].GetValue<bool>() && asks == 3);

                    // The first call after a user stop reports control_event stopped instead of
                    // acting.
                    act = await computer.Execute("computer", new JsonObject { ["action"] = "left_click", ["coordinate"] = new JsonArray(5, 5) }, default);
                    Check(act["control_event"]?.GetValue<string>() == "stopped");

                    // A click needs a screenshot taken under the current grant. Without one, the
                    // error points to screenshot.
                    act = await computer.Execute("computer", new JsonObject { ["action"] = "left_click", ["coordinate"] = new JsonArray(5, 5) }, default);
                    Check(!act["ok"].GetValue<bool>() && act["error"].GetValue<string>().Contains("screenshot"));

                    // A non-null PermissionProbe message becomes the error text verbatim.
                    FileTools.PermissionProbe = () => "缺权限";
                    act = await computer.Execute("computer", new JsonObject { ["action"] = "screenshot" }, default);
                    Check(!act["ok"].GetValue<bool>() && act["error"].GetValue<string>() == "缺权限");

                    FileTools.PermissionProbe = () => null;
                    // consent captures the prompt text and ans sets the answer, so the checks can
                    // see what the user is shown.
                    var consent = "";
                    var ans = 2;
                    var consentTools = new FileTools(() => Array.Empty<string>(), (_, _, _) => Task.FromResult(true), null, null, null)
                    {
                        AskControl = (prompt, _) => { consent = prompt; return Task.FromResult(ans); },
                        ControlChanged = _ => Task.CompletedTask
                    };
                    cursor = (50d, 50d);
                    // The prompt must include the account and conversation from _context, with the
                    // conversation in corner brackets and its control character removed, plus the
                    // stated purpose. Answer 2 is reported as granted_60.
                    var granted = await consentTools.Execute("computer", new JsonObject
                    {
                        ["action"] = "cursor_position",
                        ["purpose"] = "打开 Google One 查包年价格",
                        ["_context"] = new JsonObject { ["account"] = "a@b.c", ["conversation"] = "查黑五\u0007优惠" }
                    }, default);
                    Check(granted["ok"].GetValue<bool>() && granted["control_event"]?.GetValue<string>() == "granted_60"
                        && consent.Contains("a@b.c") && consent.Contains("「查黑五优惠」") && consent.Contains("打开 Google One 查包年价格"));

                    // Within the grant, the call emits no new control event.
                    granted = await consentTools.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Check(granted["ok"].GetValue<bool>() && granted["control_event"] == null);

                    // A big cursor move ends this grant with control_event taken_back.
                    cursor = (400d, 400d);
                    granted = await consentTools.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Check(granted["control_event"]?.GetValue<string>() == "taken_back");

                    // Answer 0 is reported as denied. With no purpose given, the prompt shows a
                    // placeholder instead.
                    ans = 0;
                    granted = await consentTools.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Check(!granted["ok"].GetValue<bool>() && granted["control_event"]?.GetValue<string>() == "denied"
                        && consent.Contains("（AI 没有说明）"));

                    // Answer 1 is reported as granted_15.
                    ans = 1;
                    granted = await consentTools.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Check(granted["control_event"]?.GetValue<string>() == "granted_15");

                    // After a user stop, the next call reports stopped without asking at all; only
                    // the call after it asks.
                    await consentTools.RevokeControl("user_stop");
                    var before = 0;
                    consentTools.AskControl = (_, _) => { before++; return Task.FromResult(1); };
                    granted = await consentTools.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Check(!granted["ok"].GetValue<bool>() && granted["control_event"]?.GetValue<string>() == "stopped" && before == 0);

                    granted = await consentTools.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Check(granted["ok"].GetValue<bool>() && before == 1);

                    // A left_click naming display 1 is expected to fail.
                    granted = await consentTools.Execute("computer", new JsonObject
                    {
                        ["action"] = "left_click", ["coordinate"] = new JsonArray(1, 1), ["display"] = 1
                    }, default);
                    Check(!granted["ok"].GetValue<bool>());

                    // Clearing StartProbe uses the real Esc watch. If it can start, three
                    // stop-and-restart cycles must each restart within 1.5 seconds.
                    EscWatch.StartProbe = null;
                    if (EscWatch.Start(() => { }))
                    {
                        for (var i = 0; i < 3; i++)
                        {
                            EscWatch.Stop();
                            await Task.Delay(300);
                            var watch = Stopwatch.StartNew();
                            var restarted = EscWatch.Start(() => { });
                            Check(restarted && watch.ElapsedMilliseconds < 1500);
                        }
                        EscWatch.Stop();
                    }

                    // With StartProbe reporting success, the grant event carries esc true and the
                    // control note lacks the unavailable notice.
                    FileTools.PermissionProbe = () => null;
                    EscWatch.StartProbe = () => true;
                    var escEvents = new List<JsonObject>();
                    FileTools escTools = null;
                    escTools = new FileTools(() => Array.Empty<string>(), (_, _, _) => Task.FromResult(true), null, null, null)
                    {
                        AskControl = (_, _) => Task.FromResult(1),
                        ControlChanged = e => { escEvents.Add(e); return Task.CompletedTask; }
                    };

                    // Polls up to 40 times at 50 ms, about two seconds, for control to end after a
                    // simulated Esc.
                    async Task WaitForStop()
                    {
                        for (var i = 0; i < 40 && escTools.ControlActive; i++) await Task.Delay(50);
                    }

                    cursor = (10d, 10d);
                    var esc = await escTools.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Check(esc["ok"].GetValue<bool>() && escTools.ControlActive && EscWatch.Active && escEvents.Count == 1
                        && escEvents[0]["esc"].GetValue<bool>() && !esc["control_note"].GetValue<string>().Contains("不可用"));

                    // While the Esc watch is active, even a large cursor move leaves control on.
                    cursor = (600d, 500d);
                    esc = await escTools.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Check(esc["ok"].GetValue<bool>() && escTools.ControlActive);

                    // Fire simulates an Esc press. Control must end with reason user_esc, and the
                    // watch must stop.
                    EscWatch.Fire();
                    await WaitForStop();
                    Check(!escTools.ControlActive && !EscWatch.Active && escEvents.Count == 2 && escEvents[1]["reason"].GetValue<string>() == "user_esc");

                    // After Esc, the next call reports stopped with an error that mentions Esc.
                    esc = await escTools.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Check(!esc["ok"].GetValue<bool>() && esc["control_event"]?.GetValue<string>() == "stopped"
                        && esc["error"].GetValue<string>().Contains("Esc"));

                    // With the watch stopped, another Fire adds no event.
                    var seen = escEvents.Count;
                    EscWatch.Fire();
                    await Task.Delay(100);
                    Check(escEvents.Count == seen);

                    // EscPressed replaces the default Esc handling and must be called once per
                    // press.
                    var called = 0;
                    escTools.EscPressed = () => { called++; return escTools.RevokeControl("user_esc"); };
                    esc = await escTools.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    Check(esc["ok"].GetValue<bool>() && escTools.ControlActive);

                    EscWatch.Fire();
                    await WaitForStop();
                    Check(called == 1 && !escTools.ControlActive);

                    // When the watch cannot start, control is still granted, but the note says Esc
                    // is unavailable and the event's esc is false.
                    EscWatch.StartProbe = () => false;
                    var noEsc = new FileTools(() => Array.Empty<string>(), (_, _, _) => Task.FromResult(true), null, null, null)
                    {
                        AskControl = (_, _) => Task.FromResult(1),
                        ControlChanged = e => { escEvents.Add(e); return Task.CompletedTask; }
                    };
                    esc = await noEsc.Execute("computer", new JsonObject { ["action"] = "cursor_position" }, default);
                    var lastEsc = escEvents[escEvents.Count - 1]["esc"];
                    Check(esc["ok"].GetValue<bool>() && esc["control_note"].GetValue<string>().Contains("不可用")
                        && lastEsc != null && !lastEsc.GetValue<bool>());
                    await noEsc.RevokeControl("user_stop");

                    FileTools.PermissionProbe = () => null;
                    EscWatch.StartProbe = () => true;
                    cursor = (10d, 10d);
                    // typed collects what InputProbe receives, ShotProbe fakes a screenshot and
                    // FocusProbe returns whichever focus the test assigns. Focus values are built
                    // from a process id, an app name, a number and a title.
                    var typed = new List<string>();
                    FileTools.InputProbe = s => typed.Add(s);
                    FileTools.ShotProbe = () => new JsonObject { ["ok"] = true };
                    var focus = new FileTools.Focus(100, "Calculator", 7L, "计算器");
                    var popup = new FileTools.Focus(300, "坐站提醒", 11L, "");
                    var focusCalls = 0;
                    FileTools.FocusProbe = () => focus;
                    var inputTools = new FileTools(() => Array.Empty<string>(), (_, _, _) => Task.FromResult(true), null, null, null)
                    {
                        AskControl = (_, _) => Task.FromResult(1),
                        ControlChanged = _ => Task.CompletedTask
                    };

                    // Runs a computer action synchronously on this executor, blocking until its
                    // result is ready.
                    JsonObject Act(JsonObject args) => inputTools.Execute("computer", args, default).GetAwaiter().GetResult();

                    // Typing needs a screenshot first, even while control is granted.
                    var input = Act(new JsonObject { ["action"] = "type", ["text"] = "1299" });
                    Check(!Ok(input) && input["error"].GetValue<string>().Contains("screenshot") && typed.Count == 0);

                    input = Act(new JsonObject { ["action"] = "screenshot" });
                    Check(Ok(input));

                    input = Act(new JsonObject { ["action"] = "type", ["text"] = "1299" });
                    Check(Ok(input) && string.Concat(typed) == "1299");

                    // When focus moves to another app after the screenshot, typing is refused
                    // before any input. The error names the old app and the new app with its
                    // title.
                    typed.Clear();
                    focus = new FileTools.Focus(200, "Google Chrome", 9L, "币安");
                    input = Act(new JsonObject { ["action"] = "type", ["text"] = "1299" });
                    Check(!Ok(input) && input["focus_changed"].GetValue<bool>() && input["typed"].GetValue<int>() == 0
                        && input["error"].GetValue<string>().Contains("Calculator")
                        && input["error"].GetValue<string>().Contains("Google Chrome · 币安") && typed.Count == 0);

                    // Key presses are refused the same way.
                    input = Act(new JsonObject { ["action"] = "key", ["text"] = "Return" });
                    Check(!Ok(input) && input["focus_changed"].GetValue<bool>() && typed.Count == 0);

                    // An unknown key fails at parsing, before any focus check, so the result has
                    // no focus_changed member.
                    input = Act(new JsonObject { ["action"] = "key", ["text"] = "ctrl+nosuchkey" });
                    Check(!Ok(input) && input["focus_changed"] == null);

                    // A new screenshot accepts the new focus, and cmd+a goes through as one input.
                    Act(new JsonObject { ["action"] = "screenshot" });
                    input = Act(new JsonObject { ["action"] = "key", ["text"] = "cmd+a" });
                    Check(Ok(input) && typed.Count == 1);

                    typed.Clear();
                    // The same app with a different number and title still counts as a focus
                    // change.
                    focus = new FileTools.Focus(200, "Google Chrome", 10L, "另一个窗口");
                    input = Act(new JsonObject { ["action"] = "type", ["text"] = "x" });
                    Check(!Ok(input) && typed.Count == 0);

                    // A focus with number 0 and an empty title is accepted.
                    focus = new FileTools.Focus(200, "Google Chrome", 0L, "");
                    input = Act(new JsonObject { ["action"] = "type", ["text"] = "x" });
                    Check(Ok(input) && typed.Count == 1);

                    // The first two focus reads see the expected window and later ones see a
                    // popup. Typing 40 characters must stop after 16 get through, and the error
                    // must name the popup.
                    typed.Clear();
                    Act(new JsonObject { ["action"] = "screenshot" });
                    focusCalls = 0;
                    FileTools.FocusProbe = () => focusCalls++ < 2 ? focus : popup;
                    input = Act(new JsonObject { ["action"] = "type", ["text"] = new string('a', 40) });
                    Check(!Ok(input) && input["typed"].GetValue<int>() == 16 && string.Concat(typed).Length == 16
                        && input["error"].GetValue<string>().Contains("前 16 个字") && input["error"].GetValue<string>().Contains("坐站提醒"));

                    FileTools.FocusProbe = () => focus;
                    Act(new JsonObject { ["action"] = "screenshot" });
                    typed.Clear();
                    focusCalls = 0;
                    FileTools.FocusProbe = () => focusCalls++ < 2 ? focus : popup;
                    // The same popup stops a five-times Tab after two presses.
                    input = Act(new JsonObject { ["action"] = "key", ["text"] = "Tab", ["repeat"] = 5 });
                    Check(!Ok(input) && input["typed"].GetValue<int>() == 2 && typed.Count == 2 && input["error"].GetValue<string>().Contains("2 次"));

                    FileTools.FocusProbe = () => focus;
                    Act(new JsonObject { ["action"] = "screenshot" });
                    typed.Clear();
                    // Text containing a newline is passed through whole.
                    input = Act(new JsonObject { ["action"] = "type", ["text"] = "第一行\n第二行" });
                    Check(Ok(input) && string.Concat(typed) == "第一行\n第二行");

                    // When focus cannot be read at all, typing proceeds.
                    FileTools.FocusProbe = () => null;
                    Act(new JsonObject { ["action"] = "screenshot" });
                    typed.Clear();
                    input = Act(new JsonObject { ["action"] = "type", ["text"] = "ok" });
                    Check(Ok(input) && typed.Count == 1);

                    FileTools.FocusProbe = () => focus;
                    // After an Esc stop, the next call reports stopped, and the grant after it
                    // needs a fresh screenshot.
                    inputTools.RevokeControl("user_esc").GetAwaiter().GetResult();
                    input = Act(new JsonObject { ["action"] = "type", ["text"] = "z" });
                    Check(input["control_event"]?.GetValue<string>() == "stopped");

                    typed.Clear();
                    input = Act(new JsonObject { ["action"] = "type", ["text"] = "z" });
                    Check(!Ok(input) && input["error"].GetValue<string>().Contains("screenshot") && typed.Count == 0);

                    Act(new JsonObject { ["action"] = "screenshot" });
                    input = Act(new JsonObject { ["action"] = "type", ["text"] = "z" });
                    Check(Ok(input) && typed.Count == 1);

                    inputTools.RevokeControl("user_stop").GetAwaiter().GetResult();
                    FileTools.InputProbe = null;
                    FileTools.ShotProbe = null;
                    FileTools.FocusProbe = null;

                    // The real ReadFocus must not throw. It may return null; otherwise it must
                    // give a positive process id and a non-empty app name.
                    FileTools.Focus current = null;
                    var failed = false;
                    try
                    {
                        current = FileTools.ReadFocus();
                    }
                    catch (Exception)
                    {
                        failed = true;
                    }
                    Check(!failed && (current == null || (current.Pid > 0 && current.App.Length > 0)));

                    // Expects at least one display, with the first marked main and every size
                    // positive.
                    var displays = FileTools.Displays();
                    Check(displays.Length >= 1 && displays[0].Main && displays.All(d => d.W > 0 && d.H > 0));

                    // ParseCombo returns a modifier set, a key and an error. For cmd+shift+t the
                    // set must contain shift and ctrl, and key names come back lowercased with
                    // underscores dropped.
                    var combo = FileTools.ParseCombo("cmd+shift+t");
                    Check(combo.Item3 == null && combo.Item2 == "t" && combo.Item1.Contains("shift") && combo.Item1.Contains("ctrl"));
                    combo = FileTools.ParseCombo("Return");
                    Check(combo.Item3 == null && combo.Item2 == "return" && combo.Item1.Count == 0);
                    combo = FileTools.ParseCombo("Page_Down");
                    Check(combo.Item3 == null && combo.Item2 == "pagedown");
                    // ctrl++ may resolve to = or +, or fail; any of these outcomes passes.
                    combo = FileTools.ParseCombo("ctrl++");
                    Check((combo.Item3 == null && combo.Item2 == "=") || (combo.Item3 == null && combo.Item2 == "+") || combo.Item3 != null);
                    combo = FileTools.ParseCombo("F12");
                    Check(combo.Item3 == null && combo.Item2 == "f12");
                    // An unknown modifier or an unknown key gives an error.
                    combo = FileTools.ParseCombo("hyper+x");
                    Check(combo.Item3 != null);
                    combo = FileTools.ParseCombo("ctrl+nosuchkey");
                    Check(combo.Item3 != null);
                }
                finally
                {
                    // The probes are static and shared, so they are cleared whatever happened, and
                    // the Esc watch is stopped.
                    FileTools.PermissionProbe = null;
                    FileTools.CursorProbe = null;
                    EscWatch.StartProbe = null;
                    EscWatch.Stop();
                    FileTools.InputProbe = null;
                    FileTools.ShotProbe = null;
                    FileTools.FocusProbe = null;
                }

                // One JSON line on stdout is the machine-readable report.
                Console.WriteLine(new JsonObject
                {
                    ["result"] = "PASS",
                    ["assertions"] = assertions,
                    ["native_platform"] = RuntimeInformation.OSDescription,
                    ["scope"] = "temporary fixture files only; search, content grep, partial edit (GBK/CRLF/BOM), line reads, image/PDF reads, project CLAUDE.md, command->background, cwd_after, docx read, path/link denial, confirmation, writes, process execution, cancellation, persistent per-user allow-all, revocation and stale approval rejection"
                }.ToJsonString());
                return 0;
            }
            catch (Exception ex)
            {
                // The message is cut to 300 characters to keep the report line short.
                Console.WriteLine(new JsonObject
                {
                    ["result"] = "FAIL",
                    ["assertions"] = assertions,
                    ["error_type"] = ex.GetType().Name,
                    ["error"] = ex.Message.Length <= 300 ? ex.Message : ex.Message.Substring(0, 300)
                }.ToJsonString());
                return 1;
            }
        }
        finally
        {
            // Jobs a failed check left running are stopped first, or they would hold the folder.
            jobs?.KillJobs();
            // The recursive delete removes the fixtures, the jobs folder and the event store
            // together.
            Directory.Delete(dir, true);
        }
    }
}
