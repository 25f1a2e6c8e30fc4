/*
 * Checks a signed release manifest and unpacks the matching package ZIP. Read verifies the
 * manifest's ECDSA signature, validates its fields and returns a Release. Extract hands that
 * Release to VerifyZip for a length and SHA-256 check, writes each vetted entry under destination,
 * then confirms the identity marker and required files. The Release's platform, possibly the
 * universal Mac fallback, decides the expected file name and layout.
 */
using System.IO.Compression;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace CockpitUpdates;
internal static class Packages{
static string Web=>Environment.GetEnvironmentVariable("COCKPIT_UPDATE_WEB")??"https://downloads.example/console/website-preview/downloads/";
/// <summary>
/// Mirrors come first and the web source comes last.
/// </summary>
internal static string[] Sources(bool skipMirror)=>skipMirror?[Web]:[.. Mirrors,Web];
/// <summary>
/// For example, mac-arm64 yields [mac-arm64, mac-universal], and Read takes the first of these that
/// the manifest lists.
/// </summary>
internal static string[] Candidates(string platform)=>platform is "mac-arm64" or "mac-x64"?[platform,"mac-universal"]:[platform];
internal static string FileName(string platform,string version)=>platform switch{
"mac-universal"=>$"cockpit-mac-{version}.zip","mac-arm64"=>$"cockpit-mac-arm64-{version}.zip","mac-x64"=>$"cockpit-mac-x64-{version}.zip","win-x64"=>$"cockpit-windows-x64-{version}.zip",_=>throw new InvalidDataException("Wrong platform")};
internal static bool Mac(string platform)=>platform.StartsWith("mac-",StringComparison.Ordinal);
/// <summary>
/// Each part is 0 to 9999 with no leading zeros, so 1.02.3 fails before Version.Parse runs.
/// </summary>
internal static Version VersionOf(string v){if(!Regex.IsMatch(v,"\\A(0|[1-9][0-9]{0,3})\\.(0|[1-9][0-9]{0,3})\\.(0|[1-9][0-9]{0,3})\\z"))throw new InvalidDataException("Invalid version");return Version.Parse(v);}
internal static Release Read(byte[] envelope,string key,string platform){
if(envelope.Length>64*1024)throw new InvalidDataException("Manifest too large");
var doc=JsonNode.Parse(envelope)!.AsObject();var payload=Convert.FromBase64String(doc["payload"]!.GetValue<string>());var sig=Convert.FromBase64String(doc["signature"]!.GetValue<string>());
// The signature covers the decoded payload bytes and is verified before any payload field is read.
using var e=ECDsa.Create();e.ImportFromPem(key);if(!e.VerifyData(payload,sig,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))throw new InvalidDataException("Invalid release signature");
var m=JsonNode.Parse(payload)!.AsObject();
if(m["schema"]!.GetValue<int>()!=1||m["app"]!.GetValue<string>()!="com.galvaria.cockpit.customer"||m["channel"]!.GetValue<string>()!="customer-stable")throw new InvalidDataException("Wrong application/channel");
// platform is reassigned to the matched candidate, so the returned Release may name mac-universal
// rather than the requested platform.
var v=m["version"]!.GetValue<string>();VersionOf(v);var pkgs=m["packages"]!.AsObject();platform=Candidates(platform).FirstOrDefault(pkgs.ContainsKey)??throw new InvalidDataException("Wrong platform");var p=pkgs[platform]!;
var file=p["file"]!.GetValue<string>();var sha=p["sha256"]!.GetValue<string>();var bytes=p["bytes"]!.GetValue<long>();
// The file name must equal FileName for the chosen platform and version, the hash must be 64
// lowercase hex digits, and the size must be 1 to 800,000,000 bytes.
if(file!=FileName(platform,v)||!Regex.IsMatch(sha,"\\A[0-9a-f]{64}\\z")||bytes is<1 or>800_000_000)throw new InvalidDataException("Invalid package");
var notes=m["notes"]?.GetValue<string>()??"";if(notes.Length>4000)throw new InvalidDataException("Notes too long");
return new(v,platform,file,bytes,sha,notes);}
/// <summary>
/// Length is compared first, so a wrong-size file is rejected without hashing; the digest is
/// lowercased to match the manifest's form.
/// </summary>
internal static void VerifyZip(string zip,Release release){if(new FileInfo(zip).Length!=release.Bytes)throw new InvalidDataException("Package length mismatch");using var file=File.OpenRead(zip);var actual=Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();if(actual!=release.Sha256)throw new InvalidDataException("Package hash mismatch");}
// Validate each ZIP entry before writing it, and extract only under destination.
internal static string Extract(string zip,string destination,Release release){
// Paths are tracked case-insensitively and without a trailing slash, so a/B and A/b/ count as
// duplicates.
VerifyZip(zip,release);Directory.CreateDirectory(destination);long expanded=0;var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
using(var archive=ZipFile.OpenRead(zip))foreach(var e in archive.Entries){
var rel=e.FullName;var normalized=rel.TrimEnd('/');
// Also reject Win32 alternate data streams and trailing dots/spaces so every OS
// extracts the same package and never creates files outside the destination.
if(string.IsNullOrEmpty(normalized)||rel.Contains('\\')||rel.StartsWith('/')||rel.Contains(':')||rel.Split('/').Any(p=>p is "."or".."||p.EndsWith(' ')||p.EndsWith('.'))||!seen.Add(normalized))throw new InvalidDataException("Unsafe/duplicate archive path");
// The upper 16 bits hold the Unix mode; masking with 0xF000 keeps just the file-type bits.
var unixMode=e.ExternalAttributes>>16&0xF000;
// Only regular files, directories or entries with no Unix type pass; symlinks and devices are
// refused, as is the Windows reparse-point attribute.
if(unixMode is not(0 or 0x8000 or 0x4000)||(e.ExternalAttributes&(int)FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Archive link or special file");
// Totals use each entry's declared length: at most 3,000,000,000 bytes overall, 1,000,000,000 per
// entry and 20,000 distinct paths.
expanded+=e.Length;if(expanded>3_000_000_000||e.Length>1_000_000_000||seen.Count>20000)throw new InvalidDataException("Expanded package too large");
// The appended separator keeps a sibling such as dest2 from passing a prefix check against dest.
var target=Path.GetFullPath(Path.Combine(destination,rel));if(!target.StartsWith(Path.GetFullPath(destination)+Path.DirectorySeparatorChar,StringComparison.Ordinal))throw new InvalidDataException("Archive path escaped");
// CreateNew fails on an existing file, and the written length must match the declared one; outside
// Windows, the low 12 mode bits are applied.
if(rel.EndsWith('/'))Directory.CreateDirectory(target);else{Directory.CreateDirectory(Path.GetDirectoryName(target)!);using var input=e.Open();using var output=new FileStream(target,FileMode.CreateNew);input.CopyTo(output);if(output.Length!=e.Length)throw new InvalidDataException("Truncated file");if(!OperatingSystem.IsWindows()&&e.ExternalAttributes>>16!=0)File.SetUnixFileMode(target,(UnixFileMode)(e.ExternalAttributes>>16&4095));}}
// Mac packages must unpack into a single named app bundle, while Windows files sit directly in
// destination.
var mac=Mac(release.Platform);var app=mac?Path.Combine(destination,"驾驶舱客户版.app"):destination;
var marker=JsonNode.Parse(File.ReadAllText(Path.Combine(app,mac?"Contents/Resources/customer-release.json":"customer-release.json")))!;
if(marker["app"]?.GetValue<string>()!="com.galvaria.cockpit.customer"||marker["version"]?.GetValue<string>()!=release.Version)throw new InvalidDataException("Package identity mismatch");
// mac-universal needs both architecture builds of the agent and updater; Windows ignores this
// list.
var architectures=release.Platform switch{"mac-arm64"=>new[]{"osx-arm64"},"mac-x64"=>new[]{"osx-x64"},_=>new[]{"osx-arm64","osx-x64"}};
var requiredPaths=mac?new[]{"Contents/MacOS/Cockpit","Contents/Info.plist"}.Concat(architectures.SelectMany(a=>new[]{"Contents/Resources/local-agent/"+a+"/Cockpit.LocalAgent","Contents/Resources/updater/"+a+"/Cockpit.Updater"})).ToArray():new[]{"Cockpit.exe","local-agent/Cockpit.LocalAgent.exe","updater/Cockpit.Updater.exe"};
foreach(var relative in requiredPaths)if(!File.Exists(Path.Combine(app,relative)))throw new InvalidDataException("Incomplete customer package");
// Beyond the required files, a Mac destination may hold nothing but the bundle.
if(mac&&Directory.GetFileSystemEntries(destination).Length!=1)throw new InvalidDataException("Unexpected package root");
return app;}
/// <summary>
/// A set but empty variable yields no mirrors, leaving only the web source; an unset one falls back
/// to the default mirror.
/// </summary>
internal static string[] Mirrors=>Environment.GetEnvironmentVariable("COCKPIT_UPDATE_MIRRORS")?.Split(',',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries)??["https://mirror.example/console/website-preview/downloads/"];}
