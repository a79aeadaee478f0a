// Fog clock, director, action echoes, misplace and the debug echo, each through the plug-in's frames.
using System.Linq;
using SubStructureFog;
using UnityEngine;
using Xunit;

[Collection("host")]
public class FogTests
{
    /// <summary>
    /// Finds a registered mechanic by id. First throws when no mechanic has that id, so a renamed
    /// mechanic fails at the lookup.
    /// </summary>
    static IMechanic M(string id) => Director.Mechanics.First(m => m.Id == id);
    /// <summary>
    /// Counts the current run's mutation-log entries for one mechanic. This is how the tests tell
    /// whether a mechanic fired and how often.
    /// </summary>
    static int Logs(string mech) => MutationLog.Run.Count(e => e.Mechanic == mech);
    /// <summary>
    /// Expects the run's starting bag to hold the prefab, and throws if it does not.
    /// </summary>
    static Item InBag(string prefab) => ExampleGame.Bag.bagItems.First(i => i.prefabName == prefab);
    /// <summary>
    /// The echo mechanic is expected to report this perk by its title, Steady Grip. EntityClock
    /// tracks it as perk:Perk_Test.
    /// </summary>
    static Perk NewPerk()
    {
        var p = ScriptableObject.CreateInstance<Perk>();
        p.id = "Perk_Test"; p.title = "Steady Grip"; p.tags.Add("standard");
        return p;
    }
    /// <summary>
    /// Every echo and misplace mechanic is switched off and only the debug echo stays on. The
    /// director can then pick nothing but "echo", and Logs("echo") counts every event.
    /// </summary>
    static void OnlyEcho()
    {
        FogConfig.EchoUneatenEnabled.Value = FogConfig.EchoDroppedEnabled.Value = FogConfig.EchoPlacedVanishEnabled.Value = false;
        FogConfig.EchoPlacedPhantomEnabled.Value = FogConfig.EchoVendorEnabled.Value = FogConfig.MisplaceEnabled.Value = false;
        FogConfig.DebugEchoMechanic.Value = true;
    }

    [Fact]
    public void ClockRunsOnlyWhenActiveAndStagesDriveFogAndScore()
    {
        // Without the binding the fog must stay inactive, and 2 s of frames must not move the
        // clock.
        HostFixture.NewRun(chooseBinding: false);
        Assert.False(FogState.Active);
        Assert.Equal("binding not selected", FogState.InactiveReason);
        HostFixture.Run(2f);
        Assert.Equal(0f, FogState.UnmedicatedSeconds);
        // Forcing the fog on without the binding makes it active on the next frame.
        FogConfig.ForceEnableWithoutBinding.Value = true;
        HostFixture.Run(0.1f);
        Assert.True(FogState.Active);
        ExampleGame.Mode.competitive = true;
        // Competitive mode turns the fog off again. The finally restores the flag even if the
        // assert fails.
        try { HostFixture.Run(0.1f); Assert.Equal("competitive", FogState.InactiveReason); }
        finally { ExampleGame.Mode.competitive = false; }
        ExampleGame.Manager.gamemode = null;
        HostFixture.Run(0.1f);
        Assert.Equal("no gamemode", FogState.InactiveReason);

        HostFixture.NewRun();
        Assert.True(FogState.Active);
        HostFixture.Run(10f);
        float t = FogState.UnmedicatedSeconds;
        // 10 s of 0.1 s frames comes to about 10 s. The range allows for the start frame and float
        // drift.
        Assert.InRange(t, 9.5f, 10.5f);
        ExampleGame.Manager.isPaused = true;
        HostFixture.Run(5f);
        ExampleGame.Manager.isPaused = false;
        FogState.Frozen = true;
        try { HostFixture.Run(5f); } finally { FogState.Frozen = false; }
        // Both the pause and the freeze must leave the clock alone, so it still equals t from
        // before both 5 s stretches.
        Assert.Equal(t, FogState.UnmedicatedSeconds);

        HostFixture.Stage(2);                       // 601 s with 5, 10, 20 minutes
        HostFixture.Run(0.1f);
        Assert.Equal(2, FogState.Stage);
        // Stage 2 plus 0.1 s is 601.1 s, or 10.02 min. Intensity is (10.02 - 5) / 25 = 0.20, and
        // fog is 10.02 / 30 = 0.33.
        Assert.Equal((601.1f / 60f - 5f) / 25f, FogState.Intensity, 2);
        Assert.Equal(601.1f / 60f / 30f, FogState.Fog, 2);
        // With fog at 0.33 the multiplier is 1 + 2 * 0.33 = 1.67.
        Assert.Equal(1f + 2f * FogState.Fog, FogState.ScoreMultiplier, 4);
        // The fog score entry holds only the bonus, the multiplier minus 1 (about 0.67 here).
        Assert.Equal(FogState.ScoreMultiplier - 1f, CL_ScoreManager.sessionScore.scoreDict["fog"].multiplier, 2);
        HostFixture.Stage(0);
        HostFixture.Run(0.1f);
        // Back at stage 0 the bonus in the score entry drops to 0.
        Assert.Equal(0f, CL_ScoreManager.sessionScore.scoreDict["fog"].multiplier, 2);
    }

    [Fact]
    public void PillsResetTheClockAndHoldItThroughTheGrace()
    {
        HostFixture.NewRun();
        FogConfig.PostPillGraceSeconds.Value = 5f;
        HostFixture.Stage(1);
        var pill = new GameObject("Pills").AddComponent<HandItem_Buff>();
        pill.item = ExampleGame.AddToBag("Item_Pills");
        pill.duration = 2f;                         // above the 0.5 threshold for 1 s; the dose window is 3 s
        pill.StartBuff();
        // Taking pills is logged once under "pills". It puts the stage straight back to 0 and
        // marks the player medicated.
        Assert.Equal(1, Logs("pills"));
        Assert.Equal(0, FogState.Stage);
        Assert.True(FogState.Medicated);
        HostFixture.Run(7f);                        // 3 s of dose, then 5 s of grace
        Assert.True(FogState.Medicated);
        Assert.Equal(0f, FogState.UnmedicatedSeconds);
        HostFixture.Run(3f);
        Assert.False(FogState.Medicated);
        // 3 s of dose plus 5 s of grace is 8 s. Ten seconds of frames then leave about 2 s on the
        // clock, and the range allows for frame rounding.
        Assert.InRange(FogState.UnmedicatedSeconds, 0.5f, 2.5f);
    }

    [Fact]
    public void DirectorQueuesOneEntityOnceWhileItsGuardBlocks()
    {
        HostFixture.NewRun();
        OnlyEcho();
        // With one tick per second and 600 events per minute, every tick is a hit.
        FogConfig.TickSeconds.Value = 1f;
        FogConfig.EventsPerMinute.Value = 600f;
        FogConfig.DeferredTtlSeconds.Value = 10f;
        ExampleGame.Player.AddPerk(NewPerk());      // guard closed for 3 s
        HostFixture.Stage(1);
        HostFixture.Run(2.5f);                      // chosen on three ticks
        // The perk is picked on each tick while the guard is closed, yet only one deferred entry
        // is kept for it.
        Assert.Single(Director.Deferred);
        HostFixture.Run(4f);
        // Once the guard opens, within the 10 s TTL, the queued entry fires exactly once.
        Assert.Equal(1, Logs("echo"));
    }

    [Fact]
    public void DirectorDefersRunsThenHonoursGapAndBudget()
    {
        HostFixture.NewRun();
        OnlyEcho();
        FogConfig.TickSeconds.Value = 1f;
        FogConfig.EventsPerMinute.Value = 600f;     // every tick rolls a hit
        FogConfig.DeferredTtlSeconds.Value = 1.5f;
        ExampleGame.Player.AddPerk(NewPerk());      // perk change: guard closed for 3 s
        HostFixture.Stage(1);
        HostFixture.Run(0.1f);
        Assert.Single(Director.Deferred);
        // A deferred entry expires at the run time when it was queued plus DeferredTtlSeconds.
        Assert.Equal(FogState.RunTime + 1.5f, Director.Deferred[0].expiresAt, 2);
        Assert.Equal(0, Logs("echo"));
        HostFixture.Run(4f);
        // After the guard opens at 3 s, one echo lands in these 4 s. It is logged with its text,
        // set as the last mechanic, and resets the perk's age clock.
        Assert.Equal(1, Logs("echo"));
        Assert.Contains(MutationLog.Run, e => e.Text == "(echo) would forget Steady Grip");
        Assert.Equal("echo", Director.LastMechanicId);
        Assert.True(EntityClock.Age("perk:Perk_Test") < 2f);
        HostFixture.Run(10f);                       // inside the 45 s gap
        Assert.Equal(1, Logs("echo"));
        FogConfig.MinGapSeconds.Value = 0f;
        FogConfig.BudgetEvents.Value = 2;
        HostFixture.Run(10f);
        // Every tick still hits, yet the count stops at 2, so the budget of 2 caps it once the gap
        // is 0.
        Assert.Equal(2, Logs("echo"));
    }

    [Fact]
    public void EatenAndDroppedItemsEchoBackIntoTheBagButSilentMovesAreNotRecorded()
    {
        HostFixture.NewRun();
        var food = new GameObject("Food").AddComponent<HandItem_Food>();
        food.item = InBag("Item_Food_Bar");
        food.Eat();
        var silent = new GameObject("Food2").AddComponent<HandItem_Food>();
        silent.item = ExampleGame.AddToBag("Item_Food_Bar");
        Item rebar = InBag("Item_Rebar");
        // Eating and dropping inside FogSilence.Scope are not remembered, so ActionMemory keeps
        // one eat and one drop.
        using (FogSilence.Scope()) { silent.Eat(); ExampleGame.Bag.DropItemIntoWorld(rebar); }
        Item piton = InBag("Item_Piton");
        ExampleGame.Bag.DropItemIntoWorld(piton);
        piton.GetDropObject(false).transform.position = new Vector3(0, 1, -20);   // out of sight
        Assert.Single(ActionMemory.Eats);
        Assert.Single(ActionMemory.Drops);
        // An empty bag means the starting bag held just the food bar, rebar and piton, and each
        // was eaten or dropped.
        Assert.Empty(ExampleGame.Bag.bagItems);

        Assert.Equal("no candidates", Director.Force(M("echo-uneaten")));         // too fresh
        // After 10.5 s the remembered eat and drop are old enough to be echoed.
        HostFixture.Run(10.5f);
        Assert.StartsWith("ok", Director.Force(M("echo-uneaten")));
        Assert.StartsWith("ok", Director.Force(M("echo-dropped")));
        // Only the recorded food bar and piton come back. The silent food bar and rebar do not.
        Assert.Equal(new[] { "Item_Food_Bar", "Item_Piton" }, ExampleGame.Bag.bagItems.Select(i => i.prefabName).OrderBy(n => n));
        HostFixture.Run(0.1f);
        // One frame after the echo, the dropped piton's world object is gone, so the item is not
        // both in the world and in the bag.
        Assert.Null(piton.GetDropObject(false));
        Assert.Equal(1, Logs("echo-uneaten"));
        Assert.Equal(1, Logs("echo-dropped"));
        Assert.Equal("no candidates", Director.Force(M("echo-uneaten")));         // used up
    }

    [Fact]
    public void PlacedHoldsVanishOrGetAPhantomAndBoughtSlotsRestock()
    {
        HostFixture.NewRun();
        // Builds a handhold facing out from the back wall at height 4 and registers it as a placed
        // object of the first level. ActionMemory is expected to record each one.
        GameObject Place(float x)
        {
            var h = new GameObject("Placed_Piton");
            h.AddComponent<CL_Handhold>();
            h.transform.position = new Vector3(x, 4, -4.9f);                       // on the back wall, facing out
            h.transform.rotation = Quaternion.LookRotation(Vector3.forward);
            ExampleGame.Levels[0].AddPlacedObject(h);
            return h;
        }
        GameObject far = Place(10f), near = Place(2f);                            // near: under 8 m, never vanishes
        // Buying slot 0 makes its button unavailable and must be recorded as a single buy.
        ExampleGame.Vendor.Buy(0, false, false);
        Assert.False(ExampleGame.Vendor.buttons[0].available);
        Assert.Equal(2, ActionMemory.Places.Count);
        Assert.Single(ActionMemory.Buys);

        HostFixture.Run(31f);
        Assert.StartsWith("ok", Director.Force(M("echo-vanish")));
        HostFixture.Run(0.1f);
        // Unity's == treats a destroyed object as null, so this checks that the far hold was
        // destroyed.
        Assert.True(far == null);
        Assert.True(near != null);
        Assert.StartsWith("ok", Director.Force(M("echo-phantom")));              // the vanished one is skipped
        Assert.Equal(3, ExampleGame.Levels[0].placedObjects.Count);
        // The phantom adds a third placed object, and ActionMemory flags it as the fog's own.
        Assert.True(ActionMemory.Places[2].Ours);
        Assert.Equal("no candidates", Director.Force(M("echo-phantom")));        // neither again nor the fog's own copy
        Assert.StartsWith("ok", Director.Force(M("echo-vendor")));
        Assert.True(ExampleGame.Vendor.buttons[0].available);
        // Select(Logs) turns each mechanic name into its log count, and each must have fired once.
        Assert.Equal(new[] { 1, 1, 1 }, new[] { "echo-phantom", "echo-vanish", "echo-vendor" }.Select(Logs));
    }

    [Fact]
    public void MisplaceMovesOneItemOnlyWithTheBagClosedAndHandsEmpty()
    {
        HostFixture.NewRun();
        // Zero events per minute keeps the director from firing on its own, so only Director.Force
        // moves items.
        FogConfig.EventsPerMinute.Value = 0f;
        HostFixture.Stage(2);
        var misplace = M("misplace");
        Inventory bag = ExampleGame.Bag;
        Inventory.Pouch pouch = bag.pouches[0];
        bag.showingInventory = true;
        // With the bag open the guard refuses.
        Assert.Equal("blocked by guard", Director.Force(misplace));
        bag.HideInventory();
        Assert.Equal("blocked by guard", Director.Force(misplace));               // within GraceSeconds
        HostFixture.Run(3.5f);
        Item piton = InBag("Item_Piton");
        bag.AddItemToHand(piton, ENT_Player.Hand.Left);
        // An item held in the left hand also blocks, and nothing reaches the pouch or the log.
        Assert.Equal("blocked by guard", Director.Force(misplace));
        Assert.Empty(pouch.pouchItems);
        Assert.Equal(0, Logs("misplace"));

        // Returning the piton to the inventory screen empties the hands, so the next force can
        // move one item into the pouch.
        bag.AddItemToInventoryScreen(Vector3.zero, piton, true, false, false);
        Assert.EndsWith("into pouch", Director.Force(misplace));
        Item moved = Assert.Single(pouch.pouchItems);
        Assert.Contains(MutationLog.Run, e => e.Text.EndsWith("bag -> pouch"));
        Assert.EndsWith("out of pouch", Director.Force(misplace));                 // the pouch is full: only the way out
        Assert.Empty(pouch.pouchItems);
        // An item coming out of the pouch has its world object active again.
        Assert.True(moved.GetDropObject(false).gameObject.activeInHierarchy);
        Assert.Contains(MutationLog.Run, e => e.Text.EndsWith("pouch -> bag"));
        Assert.Equal(2, Logs("misplace"));
    }

    [Fact]
    public void EchoMechanicReportsANonMetaPerkOnlyAfterThePerkGrace()
    {
        HostFixture.NewRun();
        var echo = M("echo");
        Assert.Equal("no candidates", Director.Force(echo));                       // only the binding perk (meta)
        ExampleGame.Player.AddPerk(NewPerk());
        // Just after a perk is added, the guard refuses until the perk grace has passed.
        Assert.Equal("blocked by guard", Director.Force(echo));
        HostFixture.Run(3.5f);
        Assert.Equal("ok: Steady Grip", Director.Force(echo));
        Assert.Equal("(echo) would forget Steady Grip", MutationLog.Run.Single(e => e.Mechanic == "echo").Text);
        // The echo only reports the perk it would forget, and the player still holds it.
        Assert.Single(ExampleGame.Player.perks, p => p.id == "Perk_Test");
    }
}
