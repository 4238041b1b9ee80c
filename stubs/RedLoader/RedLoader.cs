// Stand-in for the RedLoader mod loader's API, which cannot be had here: only the members that
// TordaTec calls. The host that loads the mod (stubs/GameHost here, the game's loader in play)
// sets IsDedicatedServer and calls OnGameStart.
using System;

namespace SonsSdk
{
    public abstract class SonsMod
    {
        protected virtual void OnGameStart() { }

        protected void Log(string text) { Console.WriteLine(text); }
    }
}

namespace RedLoader.Utils
{
    public static class LoaderEnvironment
    {
        public static bool IsDedicatedServer { get; set; }
    }
}
