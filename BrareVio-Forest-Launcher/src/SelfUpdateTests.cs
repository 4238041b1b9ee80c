/*
 * Checks that the launcher's self-update refuses a release notice signed with a key generated for
 * this run. A payload is serialized and signed, and the envelope goes first to
 * SelfUpdater.VerifyEnvelope, then inside a request file to SelfUpdater.Apply in a fresh temp
 * folder. Each check records its name as passed, or its name and message as failed. The temp
 * folder is deleted before the report is written, and the method returns 0 only when no check
 * failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using BrareVio.Forest;

/// <summary>
/// Checks that a release notice signed with any key but UpdateTrust.PublicKeyXml is refused, and that
/// the update helper then replaces nothing; the result is written to SELF-UPDATE-TEST.json.
/// </summary>
static class SelfUpdateTests
{
    static void Assert(bool b, string m) { if (!b) throw new Exception(m); }
    internal static int Run()
    {
        List<string> passed = new List<string>(), failed = new List<string>();
        Action<string, Action> check = (name, body) => { try { body(); passed.Add(name); } catch (Exception ex) { failed.Add(name + ": " + ex.Message); } };
        JavaScriptSerializer json = new JavaScriptSerializer();
        string root = Path.Combine(Path.GetTempPath(), "BrareVio-SelfUpdate-Test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            // A notice that passes every other check, signed with a fresh key.
            string envelope;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(new { schema = 1, version = "9.0.0.0", url = "https://brarevio.uk/sons-of-the-forest/downloads/brarevio-forest-launcher-9.0.0.0.exe", sha256 = new string('a', 64), bytes = 4096 }));
                // The envelope carries the payload as Base64 and an RSA signature over exactly
                // those payload bytes, made with SHA-256.
                envelope = json.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) });
            }
            check("notice signed with another key refused", () =>
            {
                string message = null;
                try { SelfUpdater.VerifyEnvelope(envelope); } catch (IOException ex) { message = ex.Message; }
                // The message is compared exactly, so a refusal for any other reason also fails
                // this check.
                Assert(message == "Launcher update signature is invalid", "not refused for its signature: " + message);
            });
            check("update request holding that notice replaces nothing", () =>
            {
                string target = Path.Combine(root, "BrareVio-Forest-Launcher.exe"), download = Path.Combine(root, "release.exe"), request = Path.Combine(root, "request.json");
                File.WriteAllText(target, "CURRENT LAUNCHER");
                File.WriteAllText(download, "OTHER RELEASE");
                File.WriteAllText(request, json.Serialize(new { envelope, download, target, oldHash = ModEngine.FileHash(target), parentPid = 0, parentStartTicks = 0L }));
                PrerequisiteTests.Reject<IOException>(() => SelfUpdater.Apply(request));
                // Only the target, download and request files were written, so any extra file or a
                // changed target fails the check.
                Assert(File.ReadAllText(target) == "CURRENT LAUNCHER" && Directory.GetFiles(root).Length == 3, "launcher folder changed");
            });
        }
        finally { Directory.Delete(root, true); }
        // The report goes to the program's base directory, not the temp folder deleted above.
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SELF-UPDATE-TEST.json"), json.Serialize(new { passed, failed, note = "Signed notice and update helper with a local request; no network and no real launcher replaced." }));
        return failed.Count == 0 ? 0 : 1;
    }
}
