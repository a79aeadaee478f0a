// Test host: loads the plug-in once through the example host (as BepInEx does) into a fresh folder,
// with a binding.png in the plug-in's icon folder; each test starts a new run with default settings.
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using SubStructureFog;
using UnityEngine;
using Xunit;

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture> { }

public class HostFixture
{
    public static string Root = Path.Combine(Path.GetTempPath(), "SubStructureFog-tests-" + System.Guid.NewGuid().ToString("N"));
    public static string ConfigPath => Path.Combine(Root, "config", Plugin.Guid + ".cfg");
    public static string IconFolder => Path.Combine(Root, "plugins", "SubStructureFog");
    public static Color BindingColor = new Color(0f, 0.5f, 1f, 1f);
    public static string FirstConfigText;

    public HostFixture()
    {
        Directory.CreateDirectory(IconFolder);
        WritePng(Path.Combine(IconFolder, "binding.png"), 16, BindingColor);
        ExampleGame.Load(Root);
        FirstConfigText = File.ReadAllText(ConfigPath);
    }

    public static void WritePng(string path, int size, Color c)
    {
        var t = new Texture2D(size, size);
        t.SetPixels(Enumerable.Repeat(c, size * size).ToArray());
        File.WriteAllBytes(path, ImageConversion.EncodeToPNG(t));
    }

    /// <summary>Default settings (the config file is rewritten), a fresh scene and run, and one frame so the run starts.</summary>
    public static void NewRun(bool chooseBinding = true)
    {
        File.Delete(ConfigPath);
        FogConfig.Bind(new ConfigFile(ConfigPath));
        ExampleGame.NewRun(chooseBinding);
        Run(0.1f);
    }

    public static void Run(float seconds) => EngineLoop.Run(seconds, 0.1f);

    /// <summary>Puts the fog clock at the given stage through the overlay's own debug step.</summary>
    public static void Stage(int s) { FogState.DebugReset(); for (int i = 0; i < s; i++) FogState.DebugNextStage(); }

    public static bool Logged(string text) => ManualLogSource.Lines.Any(l => l.Contains(text));
}
