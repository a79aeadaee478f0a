/*
 * Tests the fog mod's world effects inside a simulated host. These cover phantom handholds, fading
 * of unseen holds near the camera, item disguises and phantom foes. Each test starts a fresh run
 * with HostFixture.NewRun, sets FogConfig values, then advances game time with HostFixture.Run.
 * What the player sees is steered by turning the player or only the eye. Setting a per-stage
 * chance string to "1, 1, 1, 1" makes each effect certain on any of the four stages.
 */
using System.Linq;
using SubStructureFog;
using UnityEngine;
using Xunit;

/// <summary>
/// xUnit runs test classes in the same collection one after another, so these tests never touch the
/// shared static ExampleGame and FogConfig state at the same time.
/// </summary>
[Collection("host")]
public class WorldTests
{
    /// <summary>
    /// Turns the whole player about the vertical axis; in these tests 0 faces the items and holds
    /// placed at positive z, and 180 turns away from them.
    /// </summary>
    static void Face(float yaw) => ExampleGame.Player.transform.rotation = Quaternion.Euler(0, yaw, 0);
    /// <summary>
    /// Turns only the eye, pointing its forward from the eye's position to the component's
    /// position.
    /// </summary>
    static void LookAt(Component c) => ExampleGame.Eye.transform.rotation = Quaternion.LookRotation(c.transform.position - ExampleGame.Eye.transform.position);
    /// <summary>
    /// Scans every handhold in the scene; destroyed clones drop out of the result.
    /// </summary>
    static CL_Handhold[] Phantoms() => Object.FindObjectsOfType<CL_Handhold>().Where(h => PhantomHolds.IsPhantom(h.gameObject)).ToArray();
    /// <summary>
    /// Reads alpha from the renderer's property block, not its material, because that is where the
    /// tests expect the fade value to be.
    /// </summary>
    static float Alpha(Renderer r) { var b = new MaterialPropertyBlock(); r.GetPropertyBlock(b); return b.GetColor("_Color").a; }
    static bool Seen(Component c) => AttentionGuard.IsSeen(ExampleGame.Eye, c.transform.position, c.transform);

    [Fact]
    public void PhantomHoldsSpawnOutOfViewUpToTheCapAndVanishOnceSeenUnlessHeld()
    {
        HostFixture.NewRun();
        FogConfig.PhantomHoldSpawnChanceByStage.Value = "1, 1, 1, 1";
        FogConfig.PhantomHoldSpawnIntervalSeconds.Value = 1f;
        FogConfig.PhantomHoldMaxActive.Value = 2;
        // At one spawn try per second, six seconds allows up to six spawns, but the cap of 2
        // limits the result to two clones.
        HostFixture.Run(6f);
        CL_Handhold[] clones = Phantoms();
        Assert.Equal(2, clones.Length);
        // Phantoms must be unseen at spawn, with |z| between 4.6 and 4.9.
        Assert.All(clones, c => { Assert.False(Seen(c)); Assert.InRange(Mathf.Abs(c.transform.position.z), 4.6f, 4.9f); });   // against a wall
        clones[0].holding = true;
        LookAt(clones[0]);
        HostFixture.Run(0.3f);
        Assert.True(clones[0] != null);                    // seen, but the delay has not passed
        HostFixture.Run(3f);
        Assert.True(clones[0] != null);                    // faded out, kept while held
        LookAt(clones[1]);
        HostFixture.Run(3f);
        // Unity's overloaded == reports a destroyed object as null, which is why these checks
        // compare with == instead of using Assert.Null.
        Assert.True(clones[1] == null);
        clones[0].holding = false;
        // Once the held clone is released, it is gone within half a second.
        HostFixture.Run(0.5f);
        Assert.True(clones[0] == null);
    }

    [Fact]
    public void DebugOverlaySpawnButtonSpawnsAPhantomHold()
    {
        HostFixture.NewRun();
        HostFixture.Run(0.1f);
        // The overlay may already be open, so the debug key is pressed only when its window is not
        // drawn; pressing it blindly could close it.
        if (!GUILayout.Drawn.Contains("[window] SUB-STRUCTURE // FOG")) { Input.Press(FogConfig.DebugKey.Value); HostFixture.Run(0.1f); }
        GUILayout.Click("Spawn phantom hold");
        HostFixture.Run(0.1f);
        Assert.Contains("Last force: phantom-hold: spawned", GUILayout.Drawn);
        Assert.Single(Phantoms());
        // Toggles the overlay shut again before the next test.
        Input.Press(FogConfig.DebugKey.Value);
        HostFixture.Run(0.1f);
    }

    [Fact]
    public void UnseenHoldsNearTheCameraFadeAndComeBackWhenSeenOrReset()
    {
        HostFixture.NewRun();
        HostFixture.Stage(2);
        // Picks holds within 5.5 units of the eye; back is one behind it (negative z) and front
        // one ahead.
        var near = Object.FindObjectsOfType<CL_Handhold>().Where(h => Vector3.Distance(h.transform.position, ExampleGame.Eye.transform.position) < 5.5f).ToArray();
        CL_Handhold back = near.First(h => h.transform.position.z < 0), front = near.First(h => h.transform.position.z > 0);
        Material own = back.handholdRenderer.sharedMaterial;
        HostFixture.Run(8f);
        // An unseen hold gets a different material while fading, and after 8 s its alpha has
        // reached HoldFadeMinAlpha to two decimal places.
        Assert.NotSame(own, back.handholdRenderer.sharedMaterial);
        Assert.Equal(FogConfig.HoldFadeMinAlpha.Value, Alpha(back.handholdRenderer), 2);
        Assert.True(front.handholdRenderer.sharedMaterial.shader.name == "Standard" && !front.handholdRenderer.HasPropertyBlock());
        Face(180f);
        HostFixture.Run(1.5f);
        // Turning around brings back into view, and within 1.5 s its own material is restored.
        Assert.Same(own, back.handholdRenderer.sharedMaterial);
        Face(0f);
        HostFixture.Run(8f);
        Assert.NotSame(own, back.handholdRenderer.sharedMaterial);
        // ResetRun restores the material and drops the property block immediately, with no time
        // advanced.
        HoldFade.ResetRun();
        Assert.Same(own, back.handholdRenderer.sharedMaterial);
        Assert.False(back.handholdRenderer.HasPropertyBlock());
    }

    static Item_Object[] LooseItems()
    {
        // Gives each listed prefab an empty mesh if its MeshFilter has none.
        foreach (string n in new[] { "Item_Piton", "Item_Rebar", "Item_Beans", "Item_Food_Bar", "Item_Rubble" })
            if (ExampleGame.Prefab(n).GetComponent<MeshFilter>().sharedMesh == null) ExampleGame.Prefab(n).GetComponent<MeshFilter>().sharedMesh = new Mesh();
        // Spawns twelve pitons in a row at z 4.5, with x running from -2.75 (i = 0) to 2.75 (i =
        // 11) in steps of 0.5.
        return Enumerable.Range(0, 12).Select(i => Object.Instantiate(ExampleGame.Prefab("Item_Piton"), new Vector3(i * 0.5f - 2.75f, 1f, 4.5f), Quaternion.identity)
            .GetComponent<Item_Object>()).ToArray();
    }

    static Item_Object Disguised(Item_Object[] items) => items.FirstOrDefault(i => i.transform.Find("FogDisguise") != null);

    [Fact]
    public void WatchedItemsOutOfSightTakeAnotherLookAndAreRevealedByGaze()
    {
        HostFixture.NewRun();
        FogConfig.DisguiseChanceByStage.Value = "1, 1, 1, 1";
        Item_Object[] items = LooseItems();
        HostFixture.Run(3f);
        // The items sit in front of the player, so none are disguised while watched.
        Assert.Equal(0, WorldDisguise.Count);              // watched: never changed
        Face(180f);
        HostFixture.Run(3f);
        Item_Object d = Disguised(items);
        Assert.NotNull(d);
        // A disguise hides the item's own renderer and shows renderers under a child named
        // FogDisguise.
        Assert.False(d.GetComponent<MeshRenderer>().enabled);
        Assert.NotEmpty(d.transform.Find("FogDisguise").GetComponentsInChildren<MeshRenderer>());
        Face(0f);
        HostFixture.Run(FogConfig.DisguiseRevealSeconds.Value + 0.5f);
        Assert.True(d.GetComponent<MeshRenderer>().enabled);
        Assert.Null(Disguised(items));
        Face(180f);
        HostFixture.Run(3f);
        Assert.Null(Disguised(items));                      // revealed once, never again
    }

    [Fact]
    public void PillsReleaseEveryDisguise()
    {
        HostFixture.NewRun();
        FogConfig.DisguiseChanceByStage.Value = "1, 1, 1, 1";
        Item_Object[] items = LooseItems();
        HostFixture.Run(3f);
        Face(180f);
        HostFixture.Run(3f);
        Item_Object d = Disguised(items);
        Assert.NotNull(d);
        // Using a pill removes every disguise and re-enables the item's own renderer.
        FogState.OnPillItemUsed();
        HostFixture.Run(0.5f);
        Assert.Equal(0, WorldDisguise.Count);
        Assert.True(d.GetComponent<MeshRenderer>().enabled);
    }

    [Fact]
    public void PhantomFoeDissolvesAndGivesBackTheHealthItTook()
    {
        HostFixture.NewRun();
        FogConfig.PhantomChanceByStage.Value = "1, 1, 1, 1";
        DEN_Crawler crawler = ExampleGame.Crawler;
        ENT_Player player = ExampleGame.Player;
        player.Damage(new Damageable.DamageInfo { amount = 15, sourceEntity = crawler });
        // A hit of 15 from the crawler plus a sourceless 5 leaves 80, and both amounts are booked
        // to the crawler.
        player.Damage(new Damageable.DamageInfo { amount = 5 });                   // booked to the nearest foe
        Assert.Equal(80f, player.health);
        crawler.Damage(new Damageable.DamageInfo { amount = 10, sourceEntity = player });
        // A phantom crawler takes no damage from the hit and starts dissolving instead.
        Assert.Equal(100f, crawler.health);
        Assert.Equal(1, PhantomEnemies.Dissolving);
        HostFixture.Run(0.3f);
        Assert.False(crawler.enabled);                      // frozen
        crawler.Damage(new Damageable.DamageInfo { amount = 10, sourceEntity = player });
        Assert.Equal(100f, crawler.health);
        HostFixture.Run(FogConfig.PhantomFadeSeconds.Value + 0.3f);
        Assert.True(crawler.dead);
        Assert.True(crawler == null);
        // Once the crawler is dead and destroyed, all 20 points it was booked for are returned to
        // the player.
        Assert.Equal(100f, player.health);
        Assert.Equal(0, PhantomEnemies.Dissolving);
    }

    [Fact]
    public void RealOrIneligibleFoesTakeTheHit()
    {
        HostFixture.NewRun();
        DEN_Crawler crawler = ExampleGame.Crawler;
        // With the default chance at stage 0, the first hit rolls the crawler as real, and that
        // roll sticks after the chance is raised to 1.
        crawler.Damage(new Damageable.DamageInfo { amount = 10, sourceEntity = ExampleGame.Player });   // stage 0: rolled real
        FogConfig.PhantomChanceByStage.Value = "1, 1, 1, 1";
        crawler.Damage(new Damageable.DamageInfo { amount = 10, sourceEntity = ExampleGame.Player });   // stays real
        Assert.Equal(80f, crawler.health);
        DEN_Tracker tracker = new GameObject("Denizen_Tracker").AddComponent<DEN_Tracker>();
        // A tracker that always targets the player takes the full hit even at chance 1, and
        // nothing starts dissolving.
        tracker.alwaysTargetPlayer = true;
        tracker.Damage(new Damageable.DamageInfo { amount = 10, sourceEntity = ExampleGame.Player });
        Assert.Equal(90f, tracker.health);
        Assert.Equal(0, PhantomEnemies.Dissolving);
    }
}
