// Example host: loads the plug-in as BepInEx does, starts a run, pumps 20 frames a second for the
// minutes given (default 2), then prints the log. Usage: dotnet run --project example -- [minutes] [folder]
using System;
using System.Globalization;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

float minutes = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 2f;
string root = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "SubStructureFog-example");
ExampleGame.Load(root);
ExampleGame.NewRun();
EngineLoop.Run(minutes * 60f, 0.05f);
Console.WriteLine($"--- {minutes} min; config: {Path.Combine(BepInEx.Paths.ConfigPath, SubStructureFog.Plugin.Guid + ".cfg")}");
