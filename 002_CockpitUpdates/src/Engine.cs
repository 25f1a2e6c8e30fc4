using System.Text.Json.Nodes;

namespace CockpitUpdates
{
    internal sealed partial class Engine
    {
        internal async Task<JsonObject> Prepare(string current)
        {
            var installed = Packages.VersionOf(current); using var client = Client();
            string fetched = Path.Combine(Root, "partial-manifest-" + Guid.NewGuid().ToString("N")); byte[] envelope = []; Release? release = null; Exception? last = null;
            // The manifest is taken from the first source, mirror first, that serves a valid signed one.
            foreach (string source in Packages.Sources(skipMirror: false))
                try { await Download(client, source + "manifest.json", fetched, 64 * 1024, CancellationToken.None); release = Packages.Read(envelope = File.ReadAllBytes(fetched), key, platform); break; }
                catch (Exception error) { last = error; }
            File.Delete(fetched);
            if (release == null) throw new UpdateBlockedException("manifest-unavailable", "No valid release manifest", last);
            if (Packages.VersionOf(release.Version) <= installed) return new() { ["status"] = "up-to-date", ["version"] = release.Version };
            try { if (ReadPending(current) == release) return Ready(release); } catch { }
            string partial = Path.Combine(Root, "partial-" + release.Sha256), bad = Path.Combine(Root, "mirror-bad-" + release.Sha256);
            CleanStale(Path.GetFileName(partial), Path.GetFileName(bad));
            // A mirror that once served this release's package wrong is skipped from then on.
            string[] urls = Packages.Sources(skipMirror: File.Exists(bad)).Select(source => source + release.File).ToArray();
            try { await DownloadResumable(client, urls, partial, release.Bytes, Throttled(ProgressFile, release.Version, release.Bytes), DownloadBudget, StallLimit); }
            catch (IOException error) { throw new UpdateBlockedException("download-failed", "Package download failed", error); }
            try { Packages.VerifyZip(partial, release); }
            catch (InvalidDataException error) { File.Delete(partial); File.WriteAllText(bad, ""); throw new UpdateBlockedException("package-invalid", "Downloaded package failed verification", error); }
            string staging = Path.Combine(Root, "download-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
            File.WriteAllBytes(Path.Combine(staging, "manifest.json"), envelope); File.Move(partial, Path.Combine(staging, "package.zip"));
            if (Directory.Exists(Pending)) Directory.Delete(Pending, true);
            Move(staging, Pending);
            return Ready(release);
        }

        internal static void Move(string from, string to) => Directory.Move(from, to);
    }
}
