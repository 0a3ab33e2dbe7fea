using System.Reflection;
using GameNetcodeStuff;

/// <summary>Each test's fresh world, started as the example starts it, and what the tests read from it.</summary>
static class World
{
    public static readonly string Built = AppContext.BaseDirectory;
    public static Game Start(string pluginFolder = null, string config = null, bool nativeMaterial = true)
    {
        string configFolder = Directory.CreateTempSubdirectory("jq-config").FullName;
        if (config != null) File.WriteAllText(Path.Combine(configFolder, "modauthor.junkerqueen.test.cfg"), config);
        var game = current = new Game(pluginFolder ?? Built, configFolder, 0, nativeMaterial);
        Stamped.Clear(); BepInEx.Logging.ManualLogSource.Echo = line => Stamped.Add((Time.time, line));
        return game;
    }
    /// <summary>A copy of the built plug-in's folder with some files replaced (or, given null, left out).</summary>
    public static string Folder(params (string file, byte[] data)[] changes)
    {
        string folder = Directory.CreateTempSubdirectory("jq-plugin").FullName;
        foreach (string file in new[] { "JunkerQueenMod.dll", "jqvisual012", "RampageBell.wav", "MovementScrape.wav" }) File.Copy(Path.Combine(Built, file), Path.Combine(folder, file));
        foreach (var (file, data) in changes) { File.Delete(Path.Combine(folder, file)); if (data != null) File.WriteAllBytes(Path.Combine(folder, file), data); }
        return folder;
    }
    static Game current;
    public static string[] Lines(string tag) => current.Log.Where(l => l.Contains(tag)).ToArray();
    public static bool Logged(string tag) => Lines(tag).Length > 0;
    public static int Controllers(Game game) => game.Plugin.transform.childCount;
    /// <summary>A private field of the first Queen's controller, read as the tests need it.</summary>
    public static T Field<T>(Game game, string name) => (T)typeof(JunkerQueenMod.QueenController).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)
        .GetValue(game.Plugin.transform.GetChild(0).GetComponent<JunkerQueenMod.QueenController>());
    public static ChargeState.Phase Phase(Game game) => Field<ChargeState>(game, "rules").Current;
    /// <summary>Runs frames, calling back after each, until the condition holds or the time is up; says whether it held.</summary>
    public static bool RunUntil(Game game, float seconds, Func<bool> condition, Action eachFrame = null) => RunUntil(game.Run, seconds, condition, eachFrame);
    /// <summary>The same, for whatever steps the frames: one game, or the lobby of two.</summary>
    public static bool RunUntil(Action<float> run, float seconds, Func<bool> condition, Action eachFrame = null)
    {
        for (float t = 0; t < seconds; t += Game.FrameSeconds) { run(Game.FrameSeconds); eachFrame?.Invoke(); if (condition()) return true; }
        return false;
    }
    /// <summary>The names of the voice clips started while the frames run.</summary>
    public static List<(float at, string name, float length, Vector3 where)> Voices(Game game, float seconds, Func<bool> until = null, Action eachFrame = null)
    {
        var heard = new List<(float, string, float, Vector3)>(); var sources = new HashSet<int>();
        RunUntil(game, seconds, until ?? (() => false), () =>
        {
            foreach (AudioSource s in Resources.FindObjectsOfTypeAll<AudioSource>())
                if (s.name == "JunkerQueenDialogue" && s.lastPlayed && sources.Add(s.GetInstanceID())) heard.Add((Time.time, s.lastPlayed.name, s.lastPlayed.length, s.transform.position));
            eachFrame?.Invoke();
        });
        return heard;
    }
    /// <summary>When a line with the tag was first logged.</summary>
    public static float At(string tag) => Stamped.First(l => l.line.Contains(tag)).at;
    static readonly List<(float at, string line)> Stamped = new List<(float, string)>();
    public static PlayerControllerB Place(PlayerControllerB player, Vector3 at, Vector3 facing = default)
    {
        player.transform.position = at;
        if (facing != default) player.transform.rotation = Quaternion.LookRotation(facing);
        return player;
    }
}
