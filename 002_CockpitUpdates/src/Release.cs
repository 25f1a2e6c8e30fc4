/*
 * Validated manifest entry from Read, consumed by VerifyZip and Extract.
 */
namespace CockpitUpdates;
internal sealed record Release(string Version,string Platform,string File,long Bytes,string Sha256,string Notes);
