/*
 * Declares field-only data shapes with no logic of their own: a payload and signature pair, a
 * launcher release with schema, version, URL, SHA-256 and byte count, a replacement request, and
 * the launcher's locally recorded hash and version.
 */
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace BrareVio.Forest
{
    internal class SignedUpdate { public string payload; public string signature; }
    internal class LauncherRelease { public int schema; public string version; public string url; public string sha256; public long bytes; }
    internal class ReplacementRequest { public string envelope; public string download; public string target; public string oldHash; public int parentPid; public long parentStartTicks; }
    internal class LocalLauncherState { public string sha256; public string version; }
}
