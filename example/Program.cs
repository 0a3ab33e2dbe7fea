using System;
using System.IO;
using JunkerQueenHost;
using UnityEngine;

// The host's part, as the game plays it: loads the plug-in, spawns a Queen, lands the round, runs the frames at
// 50 a second and at the end makes the ship leave. The plug-in's log prints as it comes; lines starting with
// "--" are the host's own.
string folder = AppContext.BaseDirectory;
var game = new Game(folder, Path.Combine(folder, "config"));
var queen = game.Spawn(new Vector3(-6, 0, 0));
game.Run(1f);
game.Land();
Console.WriteLine("-- the round has landed; the players are still in the ship while she roams");
game.Local.isInsideFactory = game.Remote.isInsideFactory = false;
game.Run(14f);
Console.WriteLine("-- the local player steps in front of her, looking at her");
Vector3 ahead = queen.transform.position + queen.transform.forward * 6f;
game.Local.isInsideFactory = true;
game.Local.transform.position = new Vector3(Mathf.Clamp(ahead.x, -11.5f, 5.5f), 0, Mathf.Clamp(ahead.z, -5.5f, 5.5f));
game.Local.transform.rotation = Quaternion.LookRotation(queen.transform.position - game.Local.transform.position);
game.Run(15f);
Console.WriteLine("-- the local player is " + (game.Local.isPlayerDead ? "dead" : "alive, health " + game.Local.health) + "; the other player enters across the pit");
game.Remote.isInsideFactory = true;
game.Remote.transform.position = new Vector3(10, 0, -3); game.Remote.transform.rotation = Quaternion.LookRotation(Vector3.left);
game.Run(30f);
Console.WriteLine(queen ? "-- she is still at " + queen.transform.position : "-- she fell into the pit and is gone");
Console.WriteLine("-- the game spawns another Queen, then the ship leaves");
queen = game.Spawn(Level.QueenSpawn);
game.Run(3f);
game.Leave();
game.Run(2f);
Console.WriteLine(queen ? "-- she is still there" : "-- she was despawned with the ship leaving; controllers left: " + game.Plugin.transform.childCount);
