global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using JunkerQueenHost;
global using JunkerQueenMod;
global using UnityEngine;
global using Xunit;
global using static World;
