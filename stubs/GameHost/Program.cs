// Stand-in for the game and its mod loader, which cannot be had here: the short example that does
// their part for TordaTec. It offers the game's TheForest.DebugConsole, sets
// LoaderEnvironment.IsDedicatedServer for --dedicated, then creates the mod and calls OnGameStart as
// the loader would.
using System;
using System.Reflection;
using RedLoader.Utils;

namespace TheForest
{
    public class DebugConsole
    {
        public static DebugConsole Instance { get; set; }

        public void _showfps(string value) { Console.WriteLine("DebugConsole: _showfps(\"" + value + "\")"); }
    }
}

static class GameHost
{
    static void Main(string[] args)
    {
        LoaderEnvironment.IsDedicatedServer = Array.IndexOf(args, "--dedicated") >= 0;
        TheForest.DebugConsole.Instance = new TheForest.DebugConsole();
        typeof(SonsSdk.SonsMod).GetMethod("OnGameStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new TordaTec(), null);
    }
}
