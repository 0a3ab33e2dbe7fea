using System;
using System.IO;
using JunkerQueenHost;

// The host's part, as the game plays it: loads the plug-in, spawns a Queen, lands the round, runs the frames at
// 50 a second and at the end makes the ship leave. The plug-in's log prints as it comes.
string folder = AppContext.BaseDirectory;
var game = new Game(folder, Path.Combine(folder, "config"));
game.Spawn(Level.QueenSpawn);
game.Run(1f);
game.Land();
game.Run(20f);
game.Leave();
game.Run(2f);
