using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using BrareVio.Forest;

/// <summary>
/// Checks the pure ForestTalk settings rewrite behind Import NPC settings; the result is written to
/// NPC-SETTINGS-TEST.json and the method returns 0 only if every check passed.
/// </summary>
static class NpcPresetTests
{
    const string Key = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJ0123_-Z";
    static string Preset(string endpoint, string apiKey) { return "{\"schema\":1,\"endpoint\":\"" + endpoint + "\",\"model\":\"foresttalk-npc\",\"apiKey\":\"" + apiKey + "\"}"; }
    static string Preview(string config, string preset) { return Encoding.UTF8.GetString(PrivateNpcPreset.Preview(Encoding.UTF8.GetBytes(config), preset)); }
    static void Assert(bool b, string m) { if (!b) throw new Exception(m); }
    internal static int Run()
    {
        List<string> passed = new List<string>(), failed = new List<string>();
        Action<string, Action> check = (name, body) => { try { body(); passed.Add(name); } catch (Exception ex) { failed.Add(name + ": " + ex.Message); } };
        string preset = Preset(PrivateNpcPreset.Endpoint, Key);
        // The keys are appended after a blank line, with the file's first line ending.
        check("table added with the four keys, other lines and endings kept", () => Assert(Preview("title = \"Forest\"\r\n[Audio]\nvolume = 0.5\n", preset) ==
            "title = \"Forest\"\r\n[Audio]\nvolume = 0.5\n\r\n[ForestTalk]\r\nprovider = \"Custom\"\r\ncustom_base_url = \"" + PrivateNpcPreset.Endpoint + "\"\r\ncustom_model = \"foresttalk-npc\"\r\ncustom_api_key = \"" + Key + "\"\r\n", "unexpected rewrite"));
        // Missing keys go at the end of the ForestTalk table, before the next one.
        check("existing quoted values replaced and trailing comment kept", () => Assert(Preview("[ForestTalk]\nprovider = 'OpenAI' # chosen by hand\ncustom_model = \"old\"\n[Audio]\nvolume = 1\n", preset) ==
            "[ForestTalk]\nprovider = \"Custom\" # chosen by hand\ncustom_model = \"foresttalk-npc\"\ncustom_base_url = \"" + PrivateNpcPreset.Endpoint + "\"\ncustom_api_key = \"" + Key + "\"\n[Audio]\nvolume = 1\n", "unexpected rewrite"));
        check("wrong endpoint, short apiKey and an unsupported config value refused", () =>
        {
            PrerequisiteTests.Reject<InvalidDataException>(() => Preview("", Preset("https://npc.example/other/v1/chat/completions", Key)));
            PrerequisiteTests.Reject<InvalidDataException>(() => Preview("", Preset(PrivateNpcPreset.Endpoint, Key.Substring(1))));
            PrerequisiteTests.Reject<InvalidDataException>(() => Preview("voices = [\"Kelvin\", \"Virginia\"]\n", preset));
        });
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NPC-SETTINGS-TEST.json"), new JavaScriptSerializer().Serialize(new { passed, failed, note = "PrivateNpcPreset.Preview only; no game folder or file is changed." }));
        return failed.Count == 0 ? 0 : 1;
    }
}
