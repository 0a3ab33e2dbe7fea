using System;
using System.IO;
using System.Linq;
using JunkerQueenHost;

/// <summary>Each test's fresh world, started as the example starts it, and what the tests read from it.</summary>
static class World
{
    public static readonly string Built = AppContext.BaseDirectory;
    public static Game Start(string pluginFolder = null, string config = null, bool nativeMaterial = true)
    {
        string configFolder = Directory.CreateTempSubdirectory("jq-config").FullName;
        if (config != null) File.WriteAllText(Path.Combine(configFolder, "modauthor.junkerqueen.test.cfg"), config);
        return new Game(pluginFolder ?? Built, configFolder, 0, nativeMaterial);
    }
    /// <summary>A copy of the built plug-in's folder with some files replaced (or, given null, left out).</summary>
    public static string Folder(params (string file, byte[] data)[] changes)
    {
        string folder = Directory.CreateTempSubdirectory("jq-plugin").FullName;
        foreach (string file in new[] { "JunkerQueenMod.dll", "jqvisual012", "RampageBell.wav", "MovementScrape.wav" }) File.Copy(Path.Combine(Built, file), Path.Combine(folder, file));
        foreach (var (file, data) in changes) { File.Delete(Path.Combine(folder, file)); if (data != null) File.WriteAllBytes(Path.Combine(folder, file), data); }
        return folder;
    }
    public static string[] Lines(string tag) => Game.Log.Where(l => l.Contains(tag)).ToArray();
    public static bool Logged(string tag) => Lines(tag).Length > 0;
    public static int Controllers(Game game) => game.Plugin.transform.childCount;
}
