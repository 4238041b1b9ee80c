/*
 * Imports a JSON preset for a private NPC chat endpoint into ForestTalk.cfg under the game's
 * UserData folder. Preset strictly parses a four-member JSON object and maps it to four config
 * keys. Transform parses the existing config as a restricted line-based key/value format, rewrites
 * matching quoted values inside the [ForestTalk] table and appends any missing keys, keeping the
 * original encoding, BOM and line endings. Apply checks the game folder, takes a per-folder named
 * mutex, writes the new bytes to an owner-only temp file and the old bytes to a backup, lets
 * Commit recheck and swap the file, then verifies content and ACL. Every parse error goes through
 * Fail, and the public entry points turn any failure into one generic exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BrareVio.Forest
{
    public sealed class NpcPresetResult {
        public bool Changed;
        public string BeforeHash;
        public string AfterHash;
        public string BackupPath;
    }

    public static class PrivateNpcPreset
    {
        /// <summary>
        /// Preset requires the endpoint and model to equal these constants exactly and rejects any
        /// other value.
        /// </summary>
        public const string Endpoint = "https://npc.example/foresttalk/v1/chat/completions";
        public const string Model = "foresttalk-npc";
        /// <summary>
        /// This order fixes the order in which Transform appends keys that are missing from the
        /// config.
        /// </summary>
        static readonly string[] Keys = { "provider", "custom_base_url", "custom_model", "custom_api_key" };
        /// <summary>
        /// Table and key names must consist only of ASCII letters, digits, underscore or hyphen
        /// once one optional pair of quotes is removed, so dotted names fail.
        /// </summary>
        static readonly Regex Bare = new Regex("^[A-Za-z0-9_-]+$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Accepts an optional sign, digit groups joined by single underscores, and an optional
        /// fraction and exponent; "1_000.5e-3" matches, while "1__0" and ".5" do not.
        /// </summary>
        static readonly Regex Number = new Regex("^[+-]?[0-9]+(?:_[0-9]+)*(?:\\.[0-9]+(?:_[0-9]+)*)?(?:[eE][+-]?[0-9]+(?:_[0-9]+)*)?$", RegexOptions.CultureInvariant);

        static void Fail() { throw new InvalidDataException("Unsupported or ambiguous private NPC configuration."); }

        /// <summary>
        /// Returns 64 lowercase hex characters; the same form is used for reporting and for the
        /// content check in Commit.
        /// </summary>
        public static string Hash(byte[] b) { using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }

        static void White(string s, ref int p) { while (p < s.Length && char.IsWhiteSpace(s[p])) p++; }

        /// <summary>
        /// Escapes are tracked only to find the real closing quote; the whole quoted slice, quotes
        /// included, is then unescaped by JavaScriptSerializer. Raw control characters fail, and p
        /// is left just past the closing quote.
        /// </summary>
        static string JsonString(string s, ref int p)
        {
            int start = p; if (p >= s.Length || s[p++] != '"') Fail();
            bool escaped = false;
            while (p < s.Length) {
                char c = s[p++];
                if (escaped) escaped = false;
                else if (c == '\\') escaped = true;
                else if (c == '"') {
                    try { return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<string>(s.Substring(start, p - start)); }
                    catch { Fail(); }
                } else if (c < 32) Fail();
            }
            // Reached when the input ends before the closing quote appears.
            Fail(); return null;
        }

        /// <summary>
        /// Accepts only a flat object whose values are strings, except "schema", which must be the
        /// digit 1. Duplicate keys, a trailing comma and any text after the closing brace all fail.
        /// </summary>
        static Dictionary<string, string> Preset(string json)
        {
            if (json == null || json.Length > 4096) Fail();
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.Ordinal);
            int p = 0; White(json, ref p); if (p >= json.Length || json[p++] != '{') Fail();
            while (true) {
                White(json, ref p); if (p < json.Length && json[p] == '}') { p++; break; }
                string key = JsonString(json, ref p); White(json, ref p);
                if (p >= json.Length || json[p++] != ':') Fail(); White(json, ref p);
                string value;
                // Only the single character '1' is consumed, so "schema": 12 fails at the next
                // step because '2' is neither a comma nor a brace.
                if (key == "schema") { if (p >= json.Length || json[p++] != '1') Fail(); value = "1"; }
                else value = JsonString(json, ref p);
                if (d.ContainsKey(key)) Fail(); d.Add(key, value);
                White(json, ref p); if (p >= json.Length) Fail();
                if (json[p] == '}') { p++; break; }
                if (json[p++] != ',') Fail(); White(json, ref p);
                if (p >= json.Length || json[p] == '}') Fail();
            }
            White(json, ref p);
            // Exactly four members are required: schema, endpoint, model and apiKey. The key must
            // be 43 characters drawn from letters, digits, underscore and hyphen.
            if (p != json.Length || d.Count != 4 || !d.ContainsKey("schema") || !d.ContainsKey("endpoint") || !d.ContainsKey("model") ||
                !d.ContainsKey("apiKey") || d["endpoint"] != Endpoint || d["model"] != Model ||
                !Regex.IsMatch(d["apiKey"], "^[A-Za-z0-9_-]{43}$", RegexOptions.CultureInvariant)) Fail();
            // Output uses the config names from Keys, and provider is always set to "Custom".
            return new Dictionary<string, string> { { "provider", "Custom" }, { "custom_base_url", d["endpoint"] }, { "custom_model", d["model"] }, { "custom_api_key", d["apiKey"] } };
        }

        /// <summary>
        /// Reads in 4 KiB chunks and fails as soon as the running total would pass max, so an
        /// oversized file is never fully buffered.
        /// </summary>
        static byte[] ReadBounded(string path, int max)
        {
            using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (MemoryStream m = new MemoryStream()) {
                byte[] b = new byte[4096]; int n;
                while ((n = s.Read(b, 0, b.Length)) > 0) { if (m.Length + n > max) Fail(); m.Write(b, 0, n); }
                return m.ToArray();
            }
        }

        sealed class TextFile { public string Text; public Encoding Encoding; public byte[] Preamble; }
        /// <summary>
        /// Recognises a UTF-8, UTF-16 LE or UTF-16 BE BOM and otherwise uses strict UTF-8. Decoding
        /// errors throw and become Fail. The encoding and preamble are kept so Transform can write
        /// the bytes back in the same form.
        /// </summary>
        static TextFile Decode(byte[] b)
        {
            // This cap matches the output cap in Transform, so any result can be decoded again.
            if (b.Length > 512 * 1024) Fail();
            int off = 0; Encoding e = new UTF8Encoding(false, true); byte[] pre = new byte[0];
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) { off = 3; pre = new byte[] { 0xEF, 0xBB, 0xBF }; }
            else if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) { off = 2; e = new UnicodeEncoding(false, false, true); pre = new byte[] { 0xFF, 0xFE }; }
            else if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) { off = 2; e = new UnicodeEncoding(true, false, true); pre = new byte[] { 0xFE, 0xFF }; }
            try { return new TextFile { Text = e.GetString(b, off, b.Length - off), Encoding = e, Preamble = pre }; }
            catch { Fail(); return null; }
        }

        sealed class Line { public string Text, End; public Line(string t, string e) { Text = t; End = e; } }
        /// <summary>
        /// Splits on CRLF, lone CR or lone LF and keeps each line's own terminator, so joining Text
        /// and End rebuilds the input exactly. For example, "a\r\nb\nc" gives ("a","\r\n"),
        /// ("b","\n") and ("c","").
        /// </summary>
        static List<Line> Lines(string text)
        {
            List<Line> lines = new List<Line>();
            int start = 0;
            for (int i = 0; i < text.Length; i++) {
                if (text[i] != '\r' && text[i] != '\n') continue;
                string end = text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n' ? "\r\n" : text[i].ToString();
                // Skips the LF of a CRLF pair so that it does not produce an extra empty line.
                lines.Add(new Line(text.Substring(start, i - start), end)); i += end.Length - 1; start = i + 1;
            }
            if (start < text.Length) lines.Add(new Line(text.Substring(start), ""));
            return lines;
        }

        /// <summary>
        /// Returns the index of a # that starts a comment outside any quotes, or the line length if
        /// there is none. Backslash escapes count only inside double quotes. Triple quotes, control
        /// characters other than tab, and an unclosed quote all fail. For a = "x#y" # c, the result
        /// is the index of the second #.
        /// </summary>
        static int CodeEnd(string s)
        {
            char q = '\0'; bool esc = false;
            for (int i = 0; i < s.Length; i++) {
                char c = s[i]; if (c < 32 && c != '\t') Fail();
                if (q != '\0') { if (q == '"' && esc) esc = false; else if (q == '"' && c == '\\') esc = true; else if (c == q) q = '\0'; continue; }
                if (c == '#') return i;
                if (c == '"' || c == '\'') {
                    if (i + 2 < s.Length && s[i + 1] == c && s[i + 2] == c) Fail();
                    q = c;
                }
            }
            if (q != '\0' || esc) Fail();
            return s.Length;
        }
        /// <summary>
        /// Trims the text and strips one matching pair of outer quotes, so "ForestTalk" and
        /// ForestTalk name the same table.
        /// </summary>
        static string Name(string s)
        {
            s = s.Trim();
            if (s.Length >= 2 && ((s[0] == '"' && s[s.Length - 1] == '"') || (s[0] == '\'' && s[s.Length - 1] == '\''))) s = s.Substring(1, s.Length - 2);
            if (!Bare.IsMatch(s)) Fail(); return s;
        }
        static void Scalar(string v)
        {
            if (v.Length == 0) Fail();
            if (v[0] == '\'' || v[0] == '"') {
                char q = v[0]; if (v.Length < 2 || v[v.Length - 1] != q) Fail();
                for (int i = 1; i < v.Length - 1; i++) {
                    char c = v[i]; if (c == q || c < 32) Fail();
                    if (q == '"' && c == '\\') {
                        if (++i >= v.Length - 1) Fail(); c = v[i];
                        if ("btnfr\"\\".IndexOf(c) < 0) {
                            if (c == 'u' || c == 'U') {
                                int n = c == 'u' ? 4 : 8;
                                if (i + n >= v.Length - 1) Fail();
                                for (int j = 0; j < n; j++) if (!Uri.IsHexDigit(v[++i])) Fail();
                            } else Fail();
                        }
                    }
                }
                return;
            }
            if (v == "true" || v == "false" || Number.IsMatch(v)) return;
            Fail();
        }
        /// <summary>
        /// Produces a JSON-escaped string in double quotes, which Scalar's double-quoted rules
        /// accept when the file is read again.
        /// </summary>
        static string Quote(string s) { return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(s); }

        /// <summary>
        /// Runs the same preset parsing and transformation as Apply without touching disk, so a
        /// caller can see the resulting bytes first.
        /// </summary>
        public static byte[] Preview(byte[] previous, string presetJson) { try { return Transform(previous, Preset(presetJson)); } catch { throw new InvalidDataException("Invalid or unsupported private NPC preset/configuration."); } }
        /// <summary>
        /// One pass validates every line and records where each target key's value sits in
        /// [ForestTalk]. It then rewrites those values in place and inserts any missing keys before
        /// the header that follows ForestTalk.
        /// </summary>
        static byte[] Transform(byte[] previous, Dictionary<string, string> changes)
        {
            TextFile tf = Decode(previous); List<Line> lines = Lines(tf.Text);
            // Inserted lines use the first terminator found in the file, or CRLF if no line has
            // one.
            string eol = "\r\n"; foreach (Line l in lines) if (l.End.Length > 0) { eol = l.End; break; }
            HashSet<string> tables = new HashSet<string>(StringComparer.Ordinal), keys = new HashSet<string>(StringComparer.Ordinal);
            // Maps each key to (line index, value start, value end) within that line's raw text.
            Dictionary<string, Tuple<int, int, int>> found = new Dictionary<string, Tuple<int, int, int>>(StringComparer.Ordinal);
            // An empty table name stands for the root section before any header.
            string table = ""; int forestTalkIndex = -1, nextTable = -1;
            for (int li = 0; li < lines.Count; li++) {
                string text = lines[li].Text; int end = CodeEnd(text); string code = text.Substring(0, end), trimmed = code.Trim();
                if (trimmed.Length == 0) continue;
                if (trimmed[0] == '[') {
                    // Empty headers such as "[]" and array-of-tables headers starting with "[["
                    // fail.
                    if (trimmed.Length < 3 || trimmed[trimmed.Length - 1] != ']' || trimmed.StartsWith("[[", StringComparison.Ordinal)) Fail();
                    // nextTable records the header that follows ForestTalk, so new keys go at the
                    // end of that section. It must be set before table is reassigned.
                    string n = Name(trimmed.Substring(1, trimmed.Length - 2)); if (!tables.Add(n)) Fail(); if (table == "ForestTalk" && nextTable < 0) nextTable = li; table = n; if (table == "ForestTalk") forestTalkIndex = li; continue;
                }
                int eq = code.IndexOf('='); if (eq < 1) Fail();
                // Uniqueness is checked per table with a NUL separator, which a Bare name cannot
                // contain. A root key named ForestTalk fails because it would clash with the
                // table.
                string k = Name(code.Substring(0, eq)); if (table.Length == 0 && k == "ForestTalk") Fail(); if (!keys.Add(table + "\0" + k)) Fail();
                // vs and ve trim the value span inside the raw line up to the comment start, so a
                // replacement keeps the surrounding spacing and any trailing comment.
                int vs = eq + 1, ve = end; while (vs < end && char.IsWhiteSpace(text[vs])) vs++; while (ve > vs && char.IsWhiteSpace(text[ve - 1])) ve--; Scalar(text.Substring(vs, ve - vs));
                // Only values that are already quoted are replaced; for example, custom_model = 5
                // inside [ForestTalk] fails.
                if (table == "ForestTalk" && changes.ContainsKey(k)) { if (text[vs] != '"' && text[vs] != '\'') Fail(); found.Add(k, Tuple.Create(li, vs, ve)); }
            }
            // If ForestTalk is the last table, new keys go at the end of the file.
            if (nextTable < 0) nextTable = lines.Count;
            // Each edit changes text within a single line only, so the recorded line indexes stay
            // valid while editing.
            foreach (KeyValuePair<string, Tuple<int, int, int>> it in found) { Tuple<int, int, int> r = it.Value; Line l = lines[r.Item1]; l.Text = l.Text.Substring(0, r.Item2) + Quote(changes[it.Key]) + l.Text.Substring(r.Item3); }
            List<Line> insert = new List<Line>();
            // If there is no ForestTalk table, a blank line is added when the file is not empty,
            // followed by the header, both at the end.
            if (forestTalkIndex < 0) { nextTable = lines.Count; if (lines.Count > 0) insert.Add(new Line("", eol)); insert.Add(new Line("[ForestTalk]", eol)); }
            foreach (string k in Keys) if (!found.ContainsKey(k)) insert.Add(new Line(k + " = " + Quote(changes[k]), eol));
            if (insert.Count > 0) {
                // When the line before the insertion point has no terminator, as a last line can,
                // one is added so the inserted text starts on its own line.
                if (nextTable > 0 && lines[nextTable - 1].End.Length == 0) lines[nextTable - 1].End = eol;
                lines.InsertRange(nextTable, insert);
            }
            StringBuilder sb = new StringBuilder();
            foreach (Line l in lines) sb.Append(l.Text).Append(l.End);
            byte[] body = tf.Encoding.GetBytes(sb.ToString());
            // Keeps the result within the size that Decode and ReadBounded accept, so the readback
            // in Apply can succeed.
            if (tf.Preamble.Length + body.Length > 512 * 1024) Fail();
            byte[] ret = new byte[tf.Preamble.Length + body.Length]; Buffer.BlockCopy(tf.Preamble, 0, ret, 0, tf.Preamble.Length); Buffer.BlockCopy(body, 0, ret, tf.Preamble.Length, body.Length);
            return ret;
        }

        /// <summary>
        /// Walks from the path up to its root and throws if any existing component is a reparse
        /// point, such as a symbolic link or junction. The walk stops when GetDirectoryName returns
        /// null.
        /// </summary>
        static void NoLinks(string path)
        {
            for (string p = path; p != null; p = Path.GetDirectoryName(p)) if ((File.Exists(p) || Directory.Exists(p)) && ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)) throw new IOException("Linked configuration paths are not supported.");
        }
        /// <summary>
        /// Requires a non-UNC folder that contains SonsOfTheForest.exe but not
        /// SonsOfTheForestDS.exe, has no reparse points, and belongs to a game that is not running.
        /// </summary>
        static string Game(string root)
        {
            root = Path.GetFullPath(root).TrimEnd('\\');
            if (root.StartsWith("\\\\", StringComparison.Ordinal) || !File.Exists(Path.Combine(root, "SonsOfTheForest.exe")) || File.Exists(Path.Combine(root, "SonsOfTheForestDS.exe"))) throw new IOException("Select a local client game folder.");
            NoLinks(root);
            if (Process.GetProcessesByName("SonsOfTheForest").Length != 0) throw new IOException("Close Sons of the Forest before importing NPC settings.");
            return root;
        }
        /// <summary>
        /// The current user is the owner, inherited rules are blocked without being copied, and
        /// that user holds the only rule, full control.
        /// </summary>
        static FileSecurity PrivateFile()
        {
            SecurityIdentifier owner = WindowsIdentity.GetCurrent().User;
            FileSecurity s = new FileSecurity(); s.SetOwner(owner); s.SetAccessRuleProtection(true, false);
            s.AddAccessRule(new FileSystemAccessRule(owner, FileSystemRights.FullControl, AccessControlType.Allow));
            return s;
        }
        /// <summary>
        /// CreateNew fails if the path already exists. created becomes true only after the open
        /// succeeds, so a caller deletes only a file it made.
        /// </summary>
        static void WritePrivate(string path, byte[] b, out bool created)
        {
            created = false;
            using (FileStream s = new FileStream(path, FileMode.CreateNew, FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.WriteThrough, PrivateFile())) {
                created = true;
                // Flush(true) pushes the data to disk before Commit relies on it.
                s.Write(b, 0, b.Length); s.Flush(true);
            }
        }
        static internal bool SameAcl(FileSecurity expected, FileSecurity actual)
        {
            RawSecurityDescriptor e = new RawSecurityDescriptor(expected.GetSecurityDescriptorBinaryForm(), 0);
            RawSecurityDescriptor a = new RawSecurityDescriptor(actual.GetSecurityDescriptorBinaryForm(), 0);
            return SameDescriptor(e, a);
        }
        /// <summary>
        /// Control flags are compared with DiscretionaryAclAutoInherited ignored, then both
        /// descriptors are set to the same flags and their owner, group and DACL SDDL text is
        /// compared. SetFlags changes the descriptors that were passed in.
        /// </summary>
        static internal bool SameDescriptor(RawSecurityDescriptor e, RawSecurityDescriptor a)
        {
            ControlFlags required = ~ControlFlags.DiscretionaryAclAutoInherited;
            ControlFlags ef = e.ControlFlags & required, af = a.ControlFlags & required;
            if (ef != af) return false;
            e.SetFlags(ef); a.SetFlags(af);
            AccessControlSections sections = AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group;
            return e.GetSddlForm(sections) == a.GetSddlForm(sections);
        }
        /// <summary>
        /// Holds a read handle on an existing config that shares Delete, so File.Replace can still
        /// swap it. It rechecks for links, confirms the file's existence is unchanged and that its
        /// hash still equals before, and only then replaces or moves temp into place.
        /// </summary>
        static internal void Commit(string cfg, string temp, bool existed, string before)
        {
            using (existed ? new FileStream(cfg, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete) : null) {
                NoLinks(cfg); NoLinks(temp);
                if (File.Exists(cfg) != existed || (existed && Hash(ReadBounded(cfg, 512 * 1024)) != before)) throw new IOException("NPC settings changed before commit.");
                if (existed) {
                    File.Replace(temp, cfg, null, true);
                } else {
                    File.Move(temp, cfg);
                }
            }
        }

        /// <summary>
        /// A 4097-byte buffer shows whether the file is over 4096 bytes without reading all of it.
        /// The text is decoded as strict UTF-8 and any leading BOM is dropped before Apply runs.
        /// </summary>
        public static NpcPresetResult Import(string gameRoot, string jsonFilePath)
        {
            try {
                string path=Path.GetFullPath(jsonFilePath);
                NoLinks(path);
                byte[] b=new byte[4097]; int n=0;
                using(FileStream s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)) { while(n<b.Length){int r=s.Read(b,n,b.Length-n);if(r==0)break;n+=r;} }
                if(n>4096)Fail();
                string json=new UTF8Encoding(false,true).GetString(b,0,n);
                if(json.Length>0&&json[0]=='\uFEFF')json=json.Substring(1);
                return Apply(gameRoot,json);
            } catch { throw new IOException("Private NPC settings import was not confirmed. Check the selected JSON and private preferences backup."); }
        }

        public static NpcPresetResult Apply(string gameRoot, string presetJson)
        {
            string temp = null;
            bool removeTemp = false;
            try {
                Dictionary<string, string> changes = Preset(presetJson);
                string game = Game(gameRoot); string folder = Path.Combine(game, "UserData"); NoLinks(folder); Directory.CreateDirectory(folder);
                string cfg = Path.Combine(folder, "ForestTalk.cfg"); NoLinks(cfg);
                // The mutex name comes from the hash of the upper-cased folder path, so imports to
                // the same folder in any letter case share one lock across processes in the
                // session.
                string pathKey = Hash(Encoding.UTF8.GetBytes(game.ToUpperInvariant()));
                using (Mutex g = new Mutex(false, "Local\\BrareVio_NpcPreset_" + pathKey)) {
                    // WaitOne(0) does not wait; a concurrent import fails at once.
                    if (!g.WaitOne(0)) throw new IOException("Another NPC settings import is active.");
                    try {
                        NoLinks(cfg); bool existed = File.Exists(cfg);
                        byte[] before = existed ? ReadBounded(cfg, 512 * 1024) : new byte[0]; string beforeHash = Hash(before);
                        byte[] after = Transform(before, changes); string afterHash = Hash(after);
                        // When the content is unchanged, no temp file, backup or write is made.
                        if (beforeHash == afterHash) return new NpcPresetResult { Changed = false, BeforeHash = beforeHash, AfterHash = afterHash };
                        // The ACL is captured before any write so the replaced file can be
                        // compared with it afterwards.
                        string backup = null; FileSecurity acl = existed ? File.GetAccessControl(cfg, AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group) : null;
                        temp = Path.Combine(folder, ".brarevio-npc-" + Guid.NewGuid().ToString("N") + ".tmp"); WritePrivate(temp, after, out removeTemp);
                        // Saves the old bytes as an owner-only backup in UserData; its path is
                        // returned in the result.
                        if (existed) { backup = Path.Combine(folder, ".brarevio-npc-" + Guid.NewGuid().ToString("N") + ".bak"); bool b; WritePrivate(backup, before, out b); }
                        // After Commit the temp file has been moved into place, so removeTemp is
                        // cleared to keep the finally block from deleting the new config.
                        Commit(cfg, temp, existed, beforeHash); removeTemp = false; NoLinks(cfg);
                        // Reads the file back and compares its hash to confirm the bytes on disk
                        // are exactly the ones written.
                        if (Hash(ReadBounded(cfg, 512 * 1024)) != afterHash) throw new IOException("NPC settings readback failed.");
                        if (existed && !SameAcl(acl, File.GetAccessControl(cfg, AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group))) throw new IOException("NPC settings ACL was not preserved.");
                        return new NpcPresetResult { Changed = true, BeforeHash = beforeHash, AfterHash = afterHash, BackupPath = backup };
                    } finally { g.ReleaseMutex(); }
                }
            } catch { throw new IOException("Private NPC settings were not confirmed. Existing preferences and any private backup must be checked before retrying."); }
            finally { if (removeTemp && temp != null) try { File.Delete(temp); } catch { } }
        }
    }
}
