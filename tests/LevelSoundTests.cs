/*
 * Drives level repetition, copied-level logging, artifact-device logging, player sound echoes, the
 * radio station, screen fog and the debug overlay through the shared host. Each test starts with
 * HostFixture.NewRun, which puts config back at its defaults. It then changes FogConfig values in
 * place and drives frames with HostFixture.Run. Results are read from MutationLog, the plug-in's
 * log lines or game state. The later tests expect config changed mid-test to count on the next
 * generation or frame without a rebind.
 */
using System.IO;
using System.Linq;
using NAudio.Wave;
using SubStructureFog;
using UnityEngine;
using Xunit;

[Collection("host")]
public class LevelSoundTests
{
    [Fact]
    public void LevelRepeatInsertsLogsAndHonoursBlacklist()
    {
        HostFixture.NewRun();
        // A repeat chance of 1 makes a repeat certain, and a double chance of 1 makes it repeat
        // twice. The three levels built without a repeat (see the blacklist asserts) become 5.
        FogConfig.LevelRepeatChance.Value = 1f;
        FogConfig.LevelRepeatDoubleChance.Value = 1f;
        var built = ExampleGame.Loader.GenerateSubregion(ExampleGame.Subregion);
        Assert.Equal(5, built.Count);
        var e = MutationLog.Run.Single(x => x.Mechanic == "level-repeat");
        Assert.Contains("repeat x2 in Shafts", e.Text);
        // The same entry is also written to the plug-in log with a "[FOG] " prefix ahead of
        // MutationLog.Format.
        Assert.True(HostFixture.Logged("[FOG] " + MutationLog.Format(e)));
        Assert.True(LevelRepeat.HistoryCount > 0);

        // The test expects the comma-separated blacklist to match without regard to case and on
        // part of a name, so SHAFT blocks the Shafts subregion.
        FogConfig.LevelRepeatSubregionBlacklist.Value = "x, SHAFT";
        Assert.Equal(3, ExampleGame.Loader.GenerateSubregion(ExampleGame.Subregion).Count);
        FogConfig.LevelRepeatSubregionBlacklist.Value = "";
        // The level blacklist works the same way: shaft blocks Level_Shaft and leaves the base 3
        // levels.
        FogConfig.LevelRepeatLevelBlacklist.Value = "shaft";
        Assert.Equal(3, ExampleGame.Loader.GenerateSubregion(ExampleGame.Subregion).Count);

        // A new run starts with an empty mutation log, so repeats from earlier generations don't
        // carry over.
        HostFixture.NewRun();
        Assert.Empty(MutationLog.Run);
    }

    [Fact]
    public void CopiesShareSeedAndFlipAndEnteringOneIsLogged()
    {
        HostFixture.NewRun();
        // Every copy must share the first level's seed and flip, or it would not be the same room.
        Assert.All(ExampleGame.Levels, l => Assert.Equal(ExampleGame.Levels[0].levelSeed, l.levelSeed));
        Assert.All(ExampleGame.Levels, l => Assert.Equal(ExampleGame.Levels[0].flipped, l.flipped));
        ExampleGame.Levels[1].OnEnter();
        Assert.Contains(MutationLog.Run, x => x.Text == "entered Level_Shaft again (same room)");
        // Entering the same copy a second time adds nothing, so the entry is written once per
        // copy.
        int n = MutationLog.Run.Count;
        ExampleGame.Levels[1].OnEnter();
        Assert.Equal(n, MutationLog.Run.Count);
    }

    [Fact]
    public void ArtifactDeviceStartLogsSeedsItemsAndPool()
    {
        HostFixture.NewRun();
        var dev = new GameObject("Device");
        dev.transform.SetParent(ExampleGame.Levels[0].transform, false);
        var d = dev.AddComponent<ENV_ArtifactDevice>();
        // There is one real artifact with a spawn chance of 0.5 and one null entry. The pool line
        // must list only Item_Piton:0.5 and skip the null.
        d.artifacts.Add(new ENV_ArtifactDevice.Artifact { artifact = ExampleGame.Prefab("Item_Piton").GetComponent<Item_Object>(), table = { spawnChance = 0.5f } });
        d.artifacts.Add(null);
        HostFixture.Run(0.2f);
        Assert.True(HostFixture.Logged($"ArtifactLog: world seed 1234, level {ExampleGame.Levels[0].name} seed {ExampleGame.Levels[0].levelSeed} -> ["));
        Assert.True(HostFixture.Logged("; pool [Item_Piton:0.5]"));
    }

    [Fact]
    public void PlayerSoundEchoesOnceFromBehindUnlessDenied()
    {
        HostFixture.NewRun();
        HostFixture.Stage(3);
        // There are four chances, one per stage from 0 to 3. All are 1, so stage 3 always echoes.
        // Min and max delay both at 1 s means the 1.5 s run covers the echo.
        FogConfig.SoundEchoChanceByStage.Value = "1, 1, 1, 1";
        FogConfig.SoundEchoDelayMin.Value = FogConfig.SoundEchoDelayMax.Value = 1f;
        ExampleGame.Sounds.PlaySound("jump");
        HostFixture.Run(1.5f);
        Assert.Single(MutationLog.Run, x => x.Text == "heard 'jump' again behind you");
        var shot = Object.FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == "OneShot_jump");
        Assert.NotNull(shot);
        // A smaller z than the eye's counts as behind the player in this scene.
        Assert.True(shot.transform.position.z < ExampleGame.Eye.transform.position.z);
        // Three more seconds bring no second echo: one sound gives one echo.
        HostFixture.Run(3f);
        Assert.Single(MutationLog.Run, x => x.Mechanic == "sound-echo");

        HostFixture.NewRun();
        HostFixture.Stage(3);
        FogConfig.SoundEchoChanceByStage.Value = "1, 1, 1, 1";
        // The deny list is expected to match without regard to case and on part of a name, so STEP
        // blocks footstep.
        FogConfig.SoundEchoDeny.Value = "STEP";
        ExampleGame.Sounds.PlaySound("footstep");
        HostFixture.Run(10f);
        Assert.DoesNotContain(MutationLog.Run, x => x.Mechanic == "sound-echo");
    }

    [Fact]
    public void RadioFilesMakeTheStationAndRadiosMoveOntoIt()
    {
        HostFixture.NewRun();
        string dir = Path.Combine(HostFixture.IconFolder, "radio");
        Directory.CreateDirectory(dir);
        // The good file holds 800 float samples of 0.5 at 8 kHz, which is 0.1 s. The bad one is
        // text under a .wav name and must be logged as unloadable, not stop the station.
        string good = Path.Combine(dir, "a_tone.wav"), bad = Path.Combine(dir, "b_bad.wav");
        using (var w = new WaveFileWriter(good, WaveFormat.CreateIeeeFloatWaveFormat(8000, 1)))
            w.WriteSamples(Enumerable.Range(0, 800).Select(i => 0.5f).ToArray(), 0, 800);
        File.WriteAllText(bad, "not audio");
        try
        {
            new GameObject("Loader").AddComponent<CL_CustomRadioLoader>();
            HostFixture.Run(1f);
            var s = CL_CustomRadioLoader.customStations.Single(x => x.name == "FOG");
            Assert.Equal(66.6f, s.frequency);
            Assert.Equal("a_tone", s.tracks.Single().trackName);
            float[] data = new float[s.tracks[0].trackClip.samples];
            s.tracks[0].trackClip.GetData(data, 0);
            // The test expects the written 0.5 to read back as 0.4, to three places.
            Assert.Equal(0.4f, data[10], 3);
            Assert.True(HostFixture.Logged("RadioMemory: cannot load b_bad.wav"));

            var radio = new ItemExecutionModule_Radio { isPlaying = true };
            radio.Execute();
            // A playing radio that executes must end up on the plug-in's station.
            Assert.Same(RadioMemory.Station, radio.currentStation);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void ScreenFogFadesTowardStageWithinMaxima()
    {
        HostFixture.NewRun();
        HostFixture.Stage(3);
        HostFixture.Run(10f);
        // A fresh FXData instance is set so the asserts read only what the fog writes from here
        // on.
        FXManager.fxData = new FXManager.FXData();
        HostFixture.Run(0.2f);
        var fx = FXManager.fxData;
        // Gamma must sit below 1 but not beneath 1 minus the darken maximum. The fog multiplier
        // must sit above 1 but not past the density maximum.
        Assert.InRange(fx.gamma, 1f - FogConfig.ScreenDarkenMax.Value, 0.999f);
        Assert.InRange(fx.fogMultiplier, 1.001f, FogConfig.VisualFogDensityMax.Value);
        Assert.True(FogVisuals.Current > 0f);
        float fog = fx.fogMultiplier;
        HostFixture.Run(2f);                        // the same instance deepens as the fade grows
        Assert.True(fx.fogMultiplier > fog);
        HostFixture.Stage(0);
        HostFixture.Run(30f);                       // and clears back to its own values
        Assert.Equal(1f, fx.fogMultiplier, 3);
        Assert.Equal(1f, fx.gamma, 3);
    }

    [Fact]
    public void DebugOverlayKeyButtonsAndSliders()
    {
        HostFixture.NewRun();
        // The key opens the overlay window. Buttons and sliders are found by their labels, and the
        // clicks take effect on the next frame.
        Input.Press(FogConfig.DebugKey.Value);
        GUILayout.Click("Stage +1");
        GUILayout.Slide("Darken", 0.3f);
        GUILayout.Slide("Fog density", 2.5f);
        GUILayout.Slide("Fading in fog", 0.25f);
        HostFixture.Run(0.1f);
        Assert.Contains("[window] SUB-STRUCTURE // FOG", GUILayout.Drawn);
        Assert.Equal(1, FogState.Stage);
        Assert.Equal(0.3f, FogConfig.ScreenDarkenMax.Value);
        Assert.Equal(2.5f, FogConfig.VisualFogDensityMax.Value);
        Assert.Equal(0.25f, FogConfig.UnlitFogDensity.Value);

        GUILayout.Click("Freeze");
        HostFixture.Run(0.1f);
        Assert.True(FogState.Frozen);
        GUILayout.Click("Stage 0");
        GUILayout.Click("Force");
        HostFixture.Run(0.1f);
        Assert.Equal(0, FogState.Stage);
        // With stage 0, Force is expected to use the first registered mechanic and show its result
        // line.
        Assert.Contains(GUILayout.Drawn, l => l.StartsWith("Last force: " + Director.Mechanics.First().Id + ": "));
        GUILayout.Click("Spawn phantom hold");
        HostFixture.Run(0.1f);
        Assert.Contains(GUILayout.Drawn, l => l.StartsWith("Last force: phantom-hold: "));

        Input.Press(FogConfig.DebugKey.Value);
        HostFixture.Run(0.1f);
        Assert.DoesNotContain("[window] SUB-STRUCTURE // FOG", GUILayout.Drawn);

        // With the overlay disallowed, the key must no longer open the window.
        FogConfig.DebugOverlayAllowed.Value = false;
        Input.Press(FogConfig.DebugKey.Value);
        HostFixture.Run(0.1f);
        Assert.DoesNotContain("[window] SUB-STRUCTURE // FOG", GUILayout.Drawn);
        // Freeze set FogState.Frozen, which is shared state, so it is cleared by hand before the
        // test ends.
        FogState.Frozen = false;
    }
}
