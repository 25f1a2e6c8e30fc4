/*
 * Dispatches named tool calls and turns every exception into a failed result. For file tools,
 * Allowed resolves the target to its canonical path, refuses protected names and checks it against
 * the roots; outside the roots, reads may be granted by the folder delegate, while writes and
 * edits fail. Writes and edits read the old bytes before asking confirm, and Commit then checks
 * the roots and those bytes again before writing. Decode records the encoding, byte order mark and
 * line ends, so rewritten text keeps the file's format. Read results, and grep results when a path
 * is given, also carry the project instruction files found for the target.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using SkiaSharp;
using UglyToad.PdfPig;

namespace CockpitLocal;

/// <summary>
/// The tools the desktop app calls. Every call answers a JsonObject with "ok" and either its result
/// or an "error". Paths are judged on their canonical form, with links resolved, against the roots
/// the app hands over; reads outside them ask the folder delegate, writes and edits ask confirm.
/// </summary>
internal sealed partial class FileTools
{
    /// <summary>
    /// Called on every check, so a change in the roots takes effect at once.
    /// </summary>
    private readonly Func<string[]> roots;
    private readonly Func<string, string, CancellationToken, Task<bool>> confirm;
    /// <summary>
    /// folder gets the containing folder as both of its string arguments and grants a read outside
    /// the roots when it answers true.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task<bool>>? folder, eachTime;
    /// <summary>
    /// Defaults to a cockpit-local-jobs folder under the temp path.
    /// </summary>
    private readonly string jobsDirectory;
    /// <summary>
    /// Throws on invalid bytes, which is how Decode tells UTF-8 from GB18030.
    /// </summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);
    private static readonly Encoding Gb18030 = CodePagesEncodingProvider.Instance.GetEncoding(54936)!;
    private static readonly byte[] Bom = [0xEF, 0xBB, 0xBF];
    private static readonly HashSet<string> Images = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"];
    // Folders that hold generated or downloaded code; they are skipped when met during a walk.
    private static readonly HashSet<string> Skipped = [".git", "node_modules", "target", "bin", "obj", "__pycache__", ".venv"];
    /// <summary>
    /// Once grep output reaches this many characters, no more lines are added.
    /// </summary>
    private const int OutputCap = 20000;

    internal FileTools(Func<string[]> roots, Func<string, string, CancellationToken, Task<bool>> confirm,
        Func<string, string, CancellationToken, Task<bool>>? folder = null,
        Func<string, string, CancellationToken, Task<bool>>? eachTime = null, string? jobsDirectory = null)
    {
        this.roots = roots; this.confirm = confirm; this.folder = folder; this.eachTime = eachTime;
        this.jobsDirectory = jobsDirectory ?? Path.Combine(Path.GetTempPath(), "cockpit-local-jobs");
    }

    /// <summary>
    /// Cancellation answers "已取消"; any other exception answers with its message.
    /// </summary>
    internal async Task<JsonObject> Execute(string name, JsonObject args, CancellationToken ct)
    {
        try
        {
            return name switch
            {
                "list_roots" => ListRoots(),
                "search_files" => await SearchFiles(args, ct),
                "read_file" => await ReadFile(args, ct),
                "write_file" => await WriteFile(args, ct),
                "edit_file" => await EditFile(args, ct),
                "grep_files" => await GrepFiles(args, ct),
                "run_command" => await RunCommand(args, ct),
                "start_job" => await StartJob(args, ct),
                "job_status" => await JobStatus(args, ct),
                "stop_job" => StopJob(args),
                "computer" => await Computer(args, ct),
                _ => Fail("未知的工具：" + name),
            };
        }
        catch (OperationCanceledException) { return Fail("已取消"); }
        catch (Exception error) { return Fail(error.Message); }
    }

    internal static JsonObject Fail(string error) => new() { ["ok"] = false, ["error"] = error };
    private static string? Str(JsonObject args, string key) => args[key]?.ToString();
    /// <summary>
    /// Null for a missing key or text that isn't an integer.
    /// </summary>
    private static int? Int(JsonObject args, string key) => int.TryParse(Str(args, key), out var value) ? value : null;
    /// <summary>
    /// True only when the value's text parses as a boolean true.
    /// </summary>
    private static bool Flag(JsonObject args, string key) => bool.TryParse(Str(args, key), out var value) && value;

    /// <summary>
    /// The full path with every link along it resolved, so a link inside a root that points
    /// outside is judged by where it leads. With foldCase the result is only for comparing: on the
    /// case-insensitive file systems of Windows and macOS it is upper-cased.
    /// </summary>
    internal static string Canonical(string path, bool foldCase = false)
    {
        // Builds the path one component at a time, so a link anywhere along it is replaced by its
        // canonical target before the next part is added; parts that don't exist are kept as they
        // are.
        var full = Path.GetFullPath(path);
        var current = Path.GetPathRoot(full)!;
        foreach (var part in full[current.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            FileSystemInfo info = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
            // The target is canonicalized again, so links inside the target's own path are
            // resolved too.
            if (info.LinkTarget != null) current = Canonical(info.ResolveLinkTarget(true)!.FullName);
        }
        return foldCase && !OperatingSystem.IsLinux() ? current.ToUpperInvariant() : current;
    }

    private bool Inside(string path)
    {
        var target = Canonical(path, true);
        return roots().Any(root =>
        {
            var folded = Canonical(root, true);
            // The separator is added before StartsWith so root /a/b does not cover /a/bc/file.
            return target == folded || target.StartsWith(Path.TrimEndingDirectorySeparator(folded) + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        });
    }

    /// <summary>
    /// Matches .env and names such as .env.local, but not .envrc.
    /// </summary>
    private static bool Protected(string path) => Path.GetFileName(path) is var name && (name == ".env" || name.StartsWith(".env.", StringComparison.Ordinal));

    /// <summary>
    /// The canonical path of a tool's target. Protected names fail before any prompt. Outside the
    /// roots a read asks the folder delegate with the containing folder on every call; a write
    /// fails.
    /// </summary>
    private async Task<string> Allowed(string? path, bool read, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("缺少 path 参数");
        // A relative path is taken from the first root; with no roots, it resolves from the
        // current directory.
        var full = Canonical(Path.IsPathRooted(path) ? path : Path.Combine(roots().FirstOrDefault() ?? "", path));
        // Checked before Inside, so protected names are refused inside the roots as well.
        if (Protected(full)) throw new UnauthorizedAccessException("受保护的文件，不能读取或修改：" + full);
        if (Inside(full)) return full;
        // For a file, the folder asked about is its parent.
        var container = Directory.Exists(full) ? full : Path.GetDirectoryName(full)!;
        // Only reads can be granted this way; a write outside the roots always throws.
        if (read && folder != null && await folder(container, container, ct)) return full;
        throw new UnauthorizedAccessException("不在已授权的文件夹里：" + full);
    }

    /// <summary>
    /// background_jobs is always reported as true.
    /// </summary>
    private JsonObject ListRoots() => new()
    {
        ["ok"] = true,
        ["roots"] = new JsonArray(roots().Select(root => (JsonNode)Canonical(root)).ToArray()),
        ["machine"] = new JsonObject { ["os"] = RuntimeInformation.OSDescription, ["cpus"] = Environment.ProcessorCount, ["background_jobs"] = true },
    };

    /// Files under a folder; skipped folders and links are not entered.
    private static IEnumerable<string> Walk(string directory)
    {
        // Depth-first with a stack; an unreadable folder is skipped rather than failing the walk.
        var pending = new Stack<string>([directory]);
        while (pending.Count > 0)
        {
            FileSystemInfo[] entries;
            try { entries = new DirectoryInfo(pending.Pop()).GetFileSystemInfos(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { continue; }
            // Sorting by ordinal name keeps the order within a folder stable from run to run.
            foreach (var entry in entries.OrderBy(e => e.Name, StringComparer.Ordinal))
            {
                // Links are neither entered nor listed.
                if (entry.LinkTarget != null) continue;
                if (entry is DirectoryInfo) { if (!Skipped.Contains(entry.Name)) pending.Push(entry.FullName); }
                else yield return entry.FullName;
            }
        }
    }

    private static Regex Glob(string pattern) => new("^" + Regex.Escape(pattern).Replace(@"\*\*/", "(.*/)?").Replace(@"\*\*", ".*")
        .Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]") + "$", RegexOptions.IgnoreCase);

    /// <summary>
    /// A pattern with "/" is matched against the path relative to the folder; otherwise only the
    /// file name is matched, so "*.cs" finds files at any depth.
    /// </summary>
    private static bool Matches(Regex glob, string pattern, string folder, string file) => glob.IsMatch(pattern.Contains('/')
        ? Path.GetRelativePath(folder, file).Replace(Path.DirectorySeparatorChar, '/') : Path.GetFileName(file));

    /// <summary>
    /// An explicit path goes through the read check; otherwise every root is searched.
    /// </summary>
    private async Task<string[]> Folders(JsonObject args, CancellationToken ct) =>
        Str(args, "path") is string path ? [await Allowed(path, true, ct)] : roots().Select(root => Canonical(root)).ToArray();

    private async Task<JsonObject> SearchFiles(JsonObject args, CancellationToken ct)
    {
        var pattern = Str(args, "pattern") ?? "*";
        var glob = Glob(pattern);
        var files = new JsonArray();
        foreach (var folder in await Folders(args, ct))
            foreach (var file in Walk(folder).Where(file => Matches(glob, pattern, folder, file)).Take(500 - files.Count))
                files.Add(new JsonObject { ["path"] = file, ["bytes"] = new FileInfo(file).Length });
        // The 500-file cap is shared across folders, and truncated is also true when exactly 500
        // matched.
        return new() { ["ok"] = true, ["files"] = files, ["truncated"] = files.Count >= 500 };
    }

    /// <summary>
    /// Bytes puts the preamble back, so a file that had a byte order mark keeps it.
    /// </summary>
    private sealed record TextFile(string Text, Encoding Encoding, byte[] Preamble)
    {
        /// <summary>
        /// One CRLF anywhere marks the whole file as CRLF.
        /// </summary>
        internal bool Crlf => Text.Contains("\r\n");
        internal byte[] Bytes(string text) => [.. Preamble, .. Encoding.GetBytes(text)];
    }

    /// UTF-8 with or without its byte order mark, else GB18030.
    private static TextFile Decode(byte[] bytes)
    {
        if (bytes.AsSpan().StartsWith(Bom)) return new(Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3), StrictUtf8, Bom);
        // Bytes that are not valid UTF-8 are read as GB18030 instead.
        try { return new(StrictUtf8.GetString(bytes), StrictUtf8, []); }
        catch (DecoderFallbackException) { return new(Gb18030.GetString(bytes), Gb18030, []); }
    }

    private static List<string> Lines(string text)
    {
        // A final newline doesn't add an empty last line: "a\nb\n" gives ["a", "b"], while an
        // empty text gives one empty line.
        var lines = text.Split('\n').Select(line => line.TrimEnd('\r')).ToList();
        if (text.EndsWith('\n')) lines.RemoveAt(lines.Count - 1);
        return lines;
    }

    private async Task<JsonObject> ReadFile(JsonObject args, CancellationToken ct)
    {
        var path = await Allowed(Str(args, "path"), true, ct);
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // The reader is chosen by extension; anything not listed is read as text.
        var result = extension == ".docx" ? new JsonObject { ["ok"] = true, ["path"] = path, ["text"] = Docx(path) }
            : extension == ".pdf" ? Pdf(path, Str(args, "pages"))
            : Images.Contains(extension) ? Image(path)
            : Text(path, Int(args, "start_line"), Int(args, "line_count"));
        Instructions(result, path, args);
        return result;
    }

    private static JsonObject Text(string path, int? start, int? count)
    {
        var text = Decode(File.ReadAllBytes(path)).Text;
        var result = new JsonObject { ["ok"] = true, ["path"] = path };
        // With neither start_line nor line_count, the whole text comes back without line numbers.
        if (start == null && count == null) { result["text"] = text; return result; }
        var lines = Lines(text);
        int first = Math.Max(1, start ?? 1), end = Math.Min(lines.Count + 1, first + Math.Max(0, count ?? 2000));
        var numbered = new StringBuilder();
        for (var line = first; line < end; line++) numbered.Append(line).Append('\t').Append(lines[line - 1]).Append('\n');
        result["text"] = numbered.ToString(); result["total_lines"] = lines.Count;
        if (end <= lines.Count) result["next_line"] = end;
        return result;
    }

    private static string Docx(string path)
    {
        // The text of each w:p paragraph is its w:t runs joined, with one line per paragraph.
        using var zip = ZipFile.OpenRead(path);
        using var stream = (zip.GetEntry("word/document.xml") ?? throw new InvalidDataException("不是有效的 docx 文件")).Open();
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        return string.Join("\n", XDocument.Load(stream).Descendants(w + "p").Select(p => string.Concat(p.Descendants(w + "t").Select(t => t.Value))));
    }

    /// pages: "2", "1-3" or "1,4"; without it every page.
    private static JsonObject Pdf(string path, string? pages)
    {
        using var document = PdfDocument.Open(path);
        var total = document.NumberOfPages;
        // "1-3" gives 1, 2 and 3; "2" has one end, so it gives just page 2.
        var wanted = pages == null ? Enumerable.Range(1, total) : pages.Split(',').SelectMany(part =>
        {
            var ends = part.Split('-').Select(end => int.Parse(end.Trim())).ToArray();
            return Enumerable.Range(ends[0], ends[^1] - ends[0] + 1);
        });
        var text = new StringBuilder();
        foreach (var page in wanted)
        {
            // A page out of range throws, even if earlier pages were already read.
            if (page < 1 || page > total) throw new ArgumentException($"没有第 {page} 页，这个 PDF 共 {total} 页");
            text.Append("--- 第 ").Append(page).Append(" 页 ---\n").Append(document.GetPage(page).Text).Append('\n');
        }
        return new() { ["ok"] = true, ["path"] = path, ["text"] = text.ToString(), ["total_pages"] = total };
    }

    private static JsonObject Image(string path)
    {
        using var bitmap = SKBitmap.Decode(path) ?? throw new InvalidDataException("无法解码图片：" + path);
        var (data, width, height) = Jpeg(bitmap);
        return new()
        {
            ["ok"] = true, ["path"] = path, ["image"] = new JsonObject { ["mime"] = "image/jpeg", ["data"] = data },
            ["original_width"] = bitmap.Width, ["original_height"] = bitmap.Height, ["sent_width"] = width, ["sent_height"] = height,
        };
    }

    /// Scaled so that no side exceeds 1568 pixels, then encoded as base64 JPEG.
    internal static (string Data, int Width, int Height) Jpeg(SKBitmap source)
    {
        // For 4000×3000 the scale is 0.392, giving 1568×1176; smaller images keep their size.
        var scale = Math.Min(1.0, 1568.0 / Math.Max(source.Width, source.Height));
        int width = Math.Max(1, (int)(source.Width * scale)), height = Math.Max(1, (int)(source.Height * scale));
        // Left null when no scaling is needed, so the source is encoded directly.
        using var scaled = scale < 1 ? source.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKFilterMode.Linear)) : null;
        using var image = SKImage.FromBitmap(scaled ?? source);
        // Quality 80.
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, 80);
        return (Convert.ToBase64String(data.ToArray()), width, height);
    }

    /// <summary>
    /// CLAUDE.md files from the project root (the nearest folder above the target holding .git)
    /// down to the target's folder, and the root's .claude/CLAUDE.md; those the caller passed back
    /// in _known_instructions with the same text are left out.
    /// </summary>
    private static void Instructions(JsonObject result, string target, JsonObject args)
    {
        // Climbs to the nearest folder holding .git, as a file or a folder; with none, nothing is
        // added.
        var start = Directory.Exists(target) ? target : Path.GetDirectoryName(target)!;
        var root = new DirectoryInfo(start);
        while (root != null && !Path.Exists(Path.Combine(root.FullName, ".git"))) root = root.Parent;
        if (root == null) return;
        var files = new List<string> { Path.Combine(root.FullName, "CLAUDE.md"), Path.Combine(root.FullName, ".claude", "CLAUDE.md") };
        var current = root.FullName;
        foreach (var part in Path.GetRelativePath(root.FullName, start).Split(Path.DirectorySeparatorChar).Where(part => part != "."))
            files.Add(Path.Combine(current = Path.Combine(current, part), "CLAUDE.md"));
        // Both path and text must match, so a file whose text changed is sent again.
        var known = (args["_known_instructions"] as JsonArray ?? []).Select(item => (Path: item?["path"]?.ToString(), Text: item?["text"]?.ToString())).ToHashSet();
        var items = new JsonArray();
        foreach (var file in files.Where(File.Exists))
            if (File.ReadAllText(file) is var text && !known.Contains((file, text))) items.Add(new JsonObject { ["path"] = file, ["text"] = text });
        if (items.Count > 0) result["project_instructions"] = items;
    }

    /// With CRLF line ends in the file, a bare LF in the caller's text stands for CRLF.
    private static string LineEnds(string text, bool crlf) => crlf ? Regex.Replace(text, "(?<!\r)\n", "\r\n") : text;

    /// <summary>
    /// Writes only if the path is still inside the roots and the file still holds what it held
    /// before the prompt. The file is overwritten in place, so it keeps its mode.
    /// </summary>
    private void Commit(string path, byte[]? before, byte[] bytes)
    {
        // The roots are checked again, since they may have changed while the prompt was open.
        if (!Inside(path)) throw new UnauthorizedAccessException("授权的文件夹已改变，没有写入：" + path);
        var now = File.Exists(path) ? File.ReadAllBytes(path) : null;
        // A file absent before must still be absent; otherwise its bytes must equal those read
        // before the prompt. A file created during the prompt is therefore refused.
        if (now == null ? before != null : before == null || !now.AsSpan().SequenceEqual(before))
            throw new IOException("确认期间文件被改动了，没有写入：" + path);
        // Missing parent folders are created.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    private async Task<JsonObject> WriteFile(JsonObject args, CancellationToken ct)
    {
        var path = await Allowed(Str(args, "path"), false, ct);
        var content = Str(args, "content") ?? throw new ArgumentException("缺少 content 参数");
        // Read before the prompt and handed to Commit for comparison.
        var before = File.Exists(path) ? File.ReadAllBytes(path) : null;
        // A new file is written as UTF-8 without a byte order mark, with its line ends unchanged.
        var format = before == null ? new TextFile("", StrictUtf8, []) : Decode(before);
        if (!await confirm("写入文件", path + "\n" + content.Length + " 个字符", ct)) return Fail("用户没有允许写入：" + path);
        Commit(path, before, format.Bytes(LineEnds(content, format.Crlf)));
        return new() { ["ok"] = true, ["path"] = path, ["created"] = before == null };
    }

    private async Task<JsonObject> EditFile(JsonObject args, CancellationToken ct)
    {
        var path = await Allowed(Str(args, "path"), false, ct);
        var before = File.ReadAllBytes(path);
        var format = Decode(before);
        // Both strings get the file's line ends first, so LF text from the caller matches a CRLF
        // file.
        var old = LineEnds(Str(args, "old_string") ?? "", format.Crlf);
        var replacement = LineEnds(Str(args, "new_string") ?? "", format.Crlf);
        if (old.Length == 0) throw new ArgumentException("缺少 old_string 参数");
        int count = 0, first = format.Text.IndexOf(old, StringComparison.Ordinal);
        // Counts non-overlapping occurrences: "aa" in "aaaa" counts 2.
        for (var at = first; at >= 0; at = format.Text.IndexOf(old, at + old.Length, StringComparison.Ordinal)) count++;
        if (count == 0) return Fail("文件里没有找到 old_string：" + path);
        var all = Flag(args, "replace_all");
        if (count > 1 && !all) return Fail($"old_string 在文件里出现了 {count} 次；请带上更多上下文使它唯一，或设置 replace_all");
        // Without replace_all, only the single occurrence found is replaced.
        var text = all ? format.Text.Replace(old, replacement, StringComparison.Ordinal) : string.Concat(format.Text.AsSpan(0, first), replacement, format.Text.AsSpan(first + old.Length));
        if (!await confirm("修改文件", path + "\n- " + old + "\n+ " + replacement, ct)) return Fail("用户没有允许修改：" + path);
        Commit(path, before, format.Bytes(text));
        // The 1-based line of the first occurrence, counted in the text before the edit.
        return new() { ["ok"] = true, ["path"] = path, ["line"] = format.Text.AsSpan(0, first).Count('\n') + 1, ["replacements"] = all ? count : 1 };
    }

    private async Task<JsonObject> GrepFiles(JsonObject args, CancellationToken ct)
    {
        var pattern = Str(args, "pattern") ?? throw new ArgumentException("缺少 pattern 参数");
        // The pattern is literal unless regex is set; each match may take up to 2 seconds before
        // it throws, which Execute reports as a failure.
        var regex = new Regex(Flag(args, "regex") ? pattern : Regex.Escape(pattern), Flag(args, "ignore_case") ? RegexOptions.IgnoreCase : RegexOptions.None, TimeSpan.FromSeconds(2));
        var include = Str(args, "glob");
        var glob = include == null ? null : Glob(include);
        var folders = await Folders(args, ct);
        var output = new StringBuilder();
        var matches = 0;
        foreach (var folder in folders)
            foreach (var file in File.Exists(folder) ? [folder] : Walk(folder))
            {
                ct.ThrowIfCancellationRequested();
                // Protected files are skipped even inside the roots; the glob is matched relative
                // to the searched folder.
                if (Protected(file) || glob != null && !Matches(glob, include!, folder, file)) continue;
                var bytes = File.ReadAllBytes(file);
                // A NUL byte in the first 8000 bytes marks the file as binary, and it is skipped.
                if (bytes.AsSpan(0, Math.Min(bytes.Length, 8000)).Contains((byte)0)) continue;
                var lines = Lines(Decode(bytes).Text);
                var named = false;
                for (var i = 0; i < lines.Count; i++)
                {
                    if (!regex.IsMatch(lines[i])) continue;
                    matches++;
                    // Past the cap, matches are still counted but no longer written out.
                    if (output.Length >= OutputCap) continue;
                    if (!named) { output.Append(file).Append('\n'); named = true; }
                    output.Append("  ").Append(i + 1).Append(": ").Append(lines[i]).Append('\n');
                }
            }
        var result = new JsonObject { ["ok"] = true, ["matches"] = matches, ["output"] = output.ToString(), ["truncated"] = output.Length >= OutputCap };
        // Instructions are added only when a path was given, found from that path.
        if (Str(args, "path") != null) Instructions(result, folders[0], args);
        return result;
    }
}
