/*
 * Checks what the plug-in did at load and how it reads config back: the first config text, the
 * load report, stage thresholds edited on disk, and perk icons from PNG files. The first test and
 * the start of the icon test read state from the fixture's single load, before any NewRun of their
 * own.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using SubStructureFog;
using UnityEngine;
using Xunit;

[Collection("host")]
public class LoadTests
{
    [Fact]
    public void PluginLoadsWritesConfigAndReportsPatchesAndMechanics()
    {
        // FirstConfigText was captured right after the plug-in's first load.
        Assert.Contains("[General]", HostFixture.FirstConfigText);
        Assert.Contains("StageThresholdsMinutes = 5, 10, 20", HostFixture.FirstConfigText);
        Assert.Contains("DebugKey = F8", HostFixture.FirstConfigText);
        string line = BepInEx.Logging.ManualLogSource.Lines.First(l => l.Contains("loaded:"));
        // At least one method must be patched, and exactly 7 mechanics must be registered.
        Assert.Matches(@"loaded: [1-9]\d* patched methods, 7 mechanics", line);
    }

    [Fact]
    public void EditedStageMinutesAreReadBackAndMoveTheStage()
    {
        HostFixture.NewRun();
        File.WriteAllText(HostFixture.ConfigPath, File.ReadAllText(HostFixture.ConfigPath)
            .Replace("StageThresholdsMinutes = 5, 10, 20", "StageThresholdsMinutes = 1, 2, x"));
        FogConfig.Bind(new ConfigFile(HostFixture.ConfigPath));
        // The unreadable x falls back to the default of 99.
        Assert.Equal(new[] { 1f, 2f, 99f }, FogConfig.Floats(FogConfig.StageThresholdsMinutes, 3, 99f));
        HostFixture.Run(59f);
        Assert.Equal(0, FogState.Stage);
        HostFixture.Run(2f);
        Assert.Equal(1, FogState.Stage);
        HostFixture.Run(60f);
        // With thresholds of 1 and 2 minutes, the stage is 0 at about 59 s, 1 at 61 s and 2 at 121
        // s.
        Assert.Equal(2, FogState.Stage);
    }

    [Fact]
    public void PerkIconsComeFromFilesOrAreGenerated()
    {
        // No fog_stage PNGs at load: the fog perk got the generated icon at the template's size.
        Assert.Equal("Fog_Binding_Icon", FogBinding.Perk.icon.name);
        Assert.Equal(32, FogBinding.Perk.icon.texture.width);
        // binding.png shows on the binding.
        Color[] shown = FogBinding.Trinket.icon.texture.GetPixels();
        Assert.Equal(16 * 16, shown.Length);
        Assert.All(shown, c => Assert.Equal(HostFixture.BindingColor.b, c.b, 2));

        HostFixture.NewRun();
        // With no stage PNG present, no icon is shown.
        Assert.Null(FogPerkDisplay.CurrentIcon());
        HostFixture.WritePng(Path.Combine(HostFixture.IconFolder, "fog_stage2.png"), 8, Color.white);
        HostFixture.Stage(2);
        Sprite icon = FogPerkDisplay.CurrentIcon();
        Assert.Equal(8, icon.texture.width);
        Assert.Equal(Color.white, icon.texture.GetPixel(3, 3));
        // Deleting the file keeps the stage icon out of later tests.
        File.Delete(Path.Combine(HostFixture.IconFolder, "fog_stage2.png"));
    }
}
