/*
 * Requests the game's FPS display on a non-dedicated game start: it finds the debug console type
 * by name, reads its static Instance and calls its one-string _showfps method with "on". Any
 * missing step throws, and the message is logged instead.
 */
using System;
using System.Reflection;
using RedLoader.Utils;
using SonsSdk;

/// <summary>
/// BrareVio Client Tools — game-side FPS display helper.
/// Asks the game's own debug console to turn on its FPS display.
/// No player, inventory, save, or world-state changes.
/// </summary>
public sealed class TordaTec : SonsMod
{
    protected override void OnGameStart()
    {
        if (LoaderEnvironment.IsDedicatedServer) return;

        try
        {
            Type consoleType = Find("TheForest.DebugConsole");
            if (consoleType == null) throw new Exception("Debug console type unavailable");
            // FlattenHierarchy also finds a static Instance declared on a base class.
            var p = consoleType.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            object c = p == null ? null : p.GetValue(null);
            if (c == null) throw new Exception("Debug console not ready");
            // The parameter array selects only an overload taking exactly one string; otherwise m
            // is null.
            var m = consoleType.GetMethod("_showfps", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(string) }, null);
            if (m == null) throw new Exception("FPS command not available in this game version");
            m.Invoke(c, new object[] { "on" });
            Log("BrareVio Client Tools: FPS display requested. No world/inventory modification.");
        }
        catch (Exception ex) { Log("BrareVio Client Tools: FPS unavailable: " + ex.Message); }
    }

    private static Type Find(string name)
    {
        // Returns the first match in assembly enumeration order, or null when no loaded assembly
        // defines the name, since GetType with false returns null instead of throwing.
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type t = a.GetType(name, false);
            if (t != null) return t;
        }
        return null;
    }
}
