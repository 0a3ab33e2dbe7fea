using System;
using System.IO;
using System.Linq;
using JunkerQueenHost;

// The host's part, as the game plays it: two game instances in one lobby, the host and one client, each loading
// the plug-in; the host spawns a Queen, the round lands, the frames run at 50 a second and at the end the ship
// leaves. Both peers' logs print as they come, marked by peer; lines starting with "--" are the host's part's own.
string folder = AppContext.BaseDirectory;
var lobby = new Lobby(folder, Path.Combine(folder, "config"), args.Contains("--imperium"));
dynamic host = lobby.Host, client = lobby.Client;
ulong id = lobby.Spawn(-6, 0, 0);
lobby.Run(1f);
lobby.Land();
Console.WriteLine("-- the round has landed; the players are still in the ship while she roams");
host.Local.isInsideFactory = false; client.Local.isInsideFactory = false;
lobby.Run(14f);
Console.WriteLine("-- host sees her at " + host.Queen(id).transform.position + ", client at " + client.Queen(id).transform.position);
Console.WriteLine("-- the client's player steps in front of her, looking at her");
dynamic her = host.Queen(id).transform;
float x = Math.Clamp(her.position.x + her.forward.x * 6f, -11.5f, 5.5f), z = Math.Clamp(her.position.z + her.forward.z * 6f, -5.5f, 5.5f);
client.Local.isInsideFactory = true;
client.Move(x, 0f, z, her.position.x - x, her.position.z - z);
lobby.Run(15f);
Console.WriteLine("-- the client's player is " + (client.Local.isPlayerDead ? "dead" : "alive, health " + client.Local.health) + " (the host's copy: health " + host.Remote.health + "); the host's player enters across the pit");
host.Local.isInsideFactory = true;
host.Move(10f, 0f, -3f, -1f, 0f);
lobby.Run(30f);
Console.WriteLine(host.Queen(id) != null ? "-- she is still there" : "-- she fell into the pit and is gone on both peers: " + (client.Queen(id) == null));
Console.WriteLine("-- the game spawns another Queen, then the ship leaves");
id = lobby.Spawn(-8, 0, -3);
lobby.Run(3f);
host.Leave(); client.Leave();
lobby.Run(2f);
Console.WriteLine(host.Queen(id) != null ? "-- she is still there" : "-- she was despawned with the ship leaving; controllers left: " + host.Plugin.transform.childCount + " and " + client.Plugin.transform.childCount);
