using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace JunkerQueenHost
{
    /// <summary>
    /// Game instances in one process as two processes would run them: each peer in its own load context, with its
    /// own plug-in, stand-ins and host's part, so each has its own statics, time and objects. Only the wiring
    /// between the peers crosses contexts, in the framework's types.
    /// </summary>
    public sealed class Lobby
    {
        sealed class Context : AssemblyLoadContext
        {
            readonly string folder; readonly bool imperium;
            public Context(string folder, bool imperium) : base(true) { this.folder = folder; this.imperium = imperium; }
            protected override Assembly Load(AssemblyName name)
            {
                // Imperium sits in a plug-ins folder of its own, where nothing finds it unless asked.
                bool other = name.Name == "giosuel.Imperium";
                string path = Path.Combine(folder, other ? "plugins" : "", name.Name + ".dll");
                bool own = name.Name == "Stubs" || name.Name == "JunkerQueenMod" || name.Name == "example" || other && imperium;
                return own && File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }

        /// <summary>One game instance in a context of its own; its log lines print marked with the peer's name.</summary>
        public static dynamic Peer(string name, string folder, string configFolder, ulong clientId, bool imperium = false, Action<string> echo = null)
        {
            var context = new Context(folder, imperium);
            if (imperium) context.LoadFromAssemblyName(new AssemblyName("giosuel.Imperium"));
            Assembly stubs = context.LoadFromAssemblyName(new AssemblyName("Stubs"));
            stubs.GetType("BepInEx.Logging.ManualLogSource").GetField("Echo").SetValue(null, echo ?? (line => Console.WriteLine(name + " " + line)));
            Type game = context.LoadFromAssemblyName(new AssemblyName("example")).GetType("JunkerQueenHost.Game");
            return Activator.CreateInstance(game, folder, configFolder, clientId, true);
        }

        public readonly dynamic Host, Client;
        /// <summary>Every message that crossed between the peers: to, channel, from, bytes.</summary>
        public readonly List<(ulong to, string name, ulong from, byte[] bytes)> Sent = new List<(ulong, string, ulong, byte[])>();

        public Lobby(string folder, string configFolder, bool imperium = false, Action<string> echo = null)
        {
            Host = Peer("[host]  ", folder, configFolder, 0, imperium, echo);
            Client = Peer("[client]", folder, configFolder, 1, imperium, echo);
            Host.Network.Connect(1UL);
            Host.Network.Transport = (Action<ulong, string, ulong, byte[]>)((to, name, from, bytes) => { Sent.Add((to, name, from, bytes)); Client.Network.Receive(name, from, bytes); });
            Client.Network.Transport = (Action<ulong, string, ulong, byte[]>)((to, name, from, bytes) => { Sent.Add((to, name, from, bytes)); Host.Network.Receive(name, from, bytes); });
            Host.Network.Despawned = (Action<ulong>)(id => Client.Despawn(id));
        }

        public void Land() { Host.Land(); Client.Land(); }

        /// <summary>The host spawns the Queen; the client spawns the same prefab as her replica under the same id.</summary>
        public ulong Spawn(float x, float y, float z) { ulong id = Host.SpawnQueen(x, y, z, 0UL); Client.SpawnQueen(x, y, z, id); return id; }

        /// <summary>Steps both peers with the same delta; each peer's player state reaches the other between frames.</summary>
        public void Run(float seconds)
        {
            for (float t = 0; t < seconds - 1e-4f; t += Game.FrameSeconds)
            {
                Host.Run(Game.FrameSeconds); Client.Run(Game.FrameSeconds);
                Client.Follow(Host.Pose()); Host.Follow(Client.Pose());
            }
        }
    }
}
