using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using RedLoader.Utils;
using Xunit;

namespace TheForest
{
    /// <summary>
    /// The game's console as TordaTec finds it by name; it records each FPS request.
    /// </summary>
    public class DebugConsole
    {
        public static DebugConsole Instance { get; set; }
        public readonly List<string> Requests = new List<string>();

        public void _showfps(string value) { Requests.Add(value); }
    }
}

/// <summary>
/// Starts TordaTec as the loader does and returns what it logged. The tests share static state, so
/// they stay in this one class, which xunit runs one test at a time.
/// </summary>
public class TordaTecTests
{
    static string Start(bool dedicated, TheForest.DebugConsole console)
    {
        LoaderEnvironment.IsDedicatedServer = dedicated;
        TheForest.DebugConsole.Instance = console;
        TextWriter previous = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try { typeof(SonsSdk.SonsMod).GetMethod("OnGameStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new TordaTec(), null); }
        finally { Console.SetOut(previous); }
        return log.ToString();
    }

    [Fact]
    public void ClientStartAsksTheConsoleForFpsAndLogsIt()
    {
        TheForest.DebugConsole console = new TheForest.DebugConsole();
        string log = Start(false, console);
        Assert.Equal(new[] { "on" }, console.Requests);
        Assert.Contains("FPS display requested", log);
    }

    [Fact]
    public void DedicatedServerAsksNothing()
    {
        TheForest.DebugConsole console = new TheForest.DebugConsole();
        Assert.Equal("", Start(true, console));
        Assert.Empty(console.Requests);
    }

    [Fact]
    public void ConsoleNotReadyIsLoggedWithoutThrowing()
    {
        Assert.Contains("FPS unavailable: Debug console not ready", Start(false, null));
    }
}
