/*
 * Drives a whole game through Start, Land, Spawn and Run, then checks the queen's registration,
 * the limits applied to configured values, where and how she spawns, how asset failures are
 * handled and how she is removed when the round ends. Every check reads the shared log through
 * Lines and Logged. Lines(...).Single() still holds after a second Start in the same test, so each
 * Start begins with an empty log and its assertions only see the newest game.
 */
using LethalLib.Modules;

public class LoadTests
{
    [Fact]
    public void LoadingRegistersTheQueenWithItsConfiguredWeight()
    {
        var game = Start();
        // With the default config, the registration line carries weight 20 and the single
        // LethalLib entry has the same rarity.
        Assert.Contains("weight=20;", Lines("JQ_REGISTERED").Single());
        var entry = Enemies.spawnableEnemies.Single();
        Assert.Equal(("Junker Queen", 20), (entry.enemy.enemyName, entry.rarity));
        // The registered prefab stays inactive, and the controller's meshRenderers hold exactly
        // the one MeshRenderer under Visual, inactive ones included.
        Assert.False(entry.enemy.enemyPrefab.activeInHierarchy);
        Assert.Same(entry.enemy.enemyPrefab.transform.Find("Visual").GetComponentsInChildren<MeshRenderer>(true).Single(), entry.enemy.enemyPrefab.GetComponent<JunkerQueenAI>().meshRenderers.Single());
        Assert.Contains(entry.enemy, Resources.FindObjectsOfTypeAll<EnemyType>());

        // A configured weight of 1500 is logged as 1000, so the weight is capped there.
        Start(config: "[Spawning]\nSpawnWeight = 1500\n");
        Assert.Contains("weight=1000;", Lines("JQ_REGISTERED").Single());
    }

    [Fact]
    public void VolumeIsClampedAndDelaysAreFlooredAsLoaded()
    {
        // Out-of-range values: a volume of 5 reaches the scrape source as 1, and a door wait of -2
        // seconds becomes 0.
        var game = Start(config: "[Audio]\nMovementLoopVolume = 5\n[Movement]\nRoamingDoorOpenSeconds = -2\n"); game.Land();
        game.Spawn(new Vector3(-6, 0, 0));
        Assert.True(RunUntil(game, 20f, () => Logged("JQ_ROAM_DOOR_OPEN")));
        Assert.Contains("waited 0 seconds", Lines("JQ_ROAM_DOOR_OPEN").Single());
        Assert.Equal(1f, Resources.FindObjectsOfTypeAll<AudioSource>().Single(s => s.name == "JunkerQueenMovementScrape").volume);
    }

    [Fact]
    public void AMissingOrBrokenBundleIsLoggedAndDisablesThePlugin()
    {
        // null stands for a missing bundle and three arbitrary bytes for a broken one. Each must
        // log exactly one error, register nothing, disable the plugin and leave the spawn list
        // empty.
        foreach (byte[] bundle in new[] { null, new byte[] { 1, 2, 3 } })
        {
            var game = Start(Folder(("jqvisual012", bundle)));
            Assert.Single(Lines("[Error:Junker Queen Test]"));
            Assert.False(Logged("JQ_REGISTERED"));
            Assert.False(game.Plugin.enabled);
            Assert.Empty(Enemies.spawnableEnemies);
        }
    }
}

public class SpawnTests
{
    /// <summary>
    /// Merges the bounds of every renderer, inactive ones too, starting from the first, so at least
    /// one renderer is needed or renderers[0] throws.
    /// </summary>
    static float Height(Transform visual)
    {
        var renderers = visual.GetComponentsInChildren<Renderer>(true); Bounds b = renderers[0].bounds;
        foreach (Renderer r in renderers) b.Encapsulate(r.bounds);
        return b.size.y;
    }

    [Fact]
    public void AQueenOverTheFloorIsPlacedDressedAndMarked()
    {
        var game = Start(); game.Land();
        // Spawned 0.4 above the floor, after a tenth of a second she must stand at y = 0 with a
        // visual 3.07 units tall.
        var queen = game.Spawn(Level.QueenSpawn + Vector3.up * .4f); game.Run(.1f);
        Assert.True(Logged("JQ_SPAWN_FLOOR") && Logged("JQ_SPAWNED") && Logged("JQ_VISUAL_OK") && Logged("JQ_SCAN_READY"));
        Assert.Equal(0f, queen.transform.position.y, 3);
        Transform visual = queen.transform.Find("Visual");
        Assert.Equal(3.07f, Height(visual), 2);
        Material native = Resources.FindObjectsOfTypeAll<Material>().First(m => m.name == "NativeLit");
        Material used = visual.GetComponentsInChildren<MeshRenderer>().Single().sharedMaterials.Single();
        // The material is her own copy: a different instance that keeps the native shader and has
        // a JQ_Game_ name.
        Assert.True(used != native && used.shader == native.shader && used.name.StartsWith("JQ_Game_"));
        Assert.NotNull(queen.transform.Find("JunkerQueenScanNode").GetComponent<ScanNodeProperties>());
        Assert.NotNull(queen.transform.Find("MapDot").GetComponent<MeshRenderer>());
    }

    [Fact]
    public void TheRadarDotIsRetriedUntilTheGamesDotIsComplete()
    {
        var game = Start(); game.Land();
        MeshFilter source = Resources.FindObjectsOfTypeAll<EnemyType>().Single(t => t.enemyName == "Crawler").enemyPrefab.GetComponentsInChildren<MeshFilter>(true).Single();
        // With the crawler's mesh emptied, no dot can be built; restoring it a second and a half
        // later must still produce one.
        Mesh mesh = source.sharedMesh; source.sharedMesh = null;
        var queen = game.Spawn(Level.QueenSpawn); game.Run(1.5f);
        Assert.True(Logged("radar=False") && !queen.transform.Find("MapDot"));
        source.sharedMesh = mesh; game.Run(1f);
        Assert.True(Logged("JQ_RADAR_READY") && queen.transform.Find("MapDot"));
    }

    [Fact]
    public void ASpawnOverThePitIsRejectedAndAThirdLivingQueenIsDespawned()
    {
        var game = Start(); game.Land();
        // Over the pit the spawn is refused and the object destroyed, which Unity's bool
        // conversion reports as false.
        var pit = game.Spawn(Level.PitSpawn); game.Run(.1f);
        Assert.True(Logged("JQ_REJECTED_SPAWN"));
        Assert.False(pit);

        // With two queens alive, the third spawn is the one despawned, and this is logged once.
        var queens = new[] { new Vector3(-8, 0, -3), new Vector3(-8, 0, 3), new Vector3(0, 0, 0) }.Select(p => game.Spawn(p)).ToArray();
        game.Run(.1f);
        Assert.Single(Lines("JQ_CAP_REJECTED"));
        Assert.Equal(new[] { true, true, false }, queens.Select(q => (bool)q));
    }

    [Fact]
    public void AssetFaultsAreLoggedAndTheQueenStillAttaches()
    {
        // Byte 22 of a canonical WAV header is the channel count. Setting it to 2 makes the bell
        // fail to load, yet she still spawns and no material error is logged.
        var stereo = File.ReadAllBytes(Path.Combine(Built, "RampageBell.wav")); stereo[22] = 2;
        var game = Start(Folder(("RampageBell.wav", stereo))); game.Land();
        game.Spawn(Level.QueenSpawn); game.Run(.1f);
        Assert.True(Logged("Could not load Rampage bell") && Logged("JQ_SPAWNED"));
        Assert.False(Logged("JQ_MATERIAL_ERROR"));

        // Without the native material, a material error is logged and she still spawns.
        game = Start(nativeMaterial: false); game.Land();
        game.Spawn(Level.QueenSpawn); game.Run(.1f);
        Assert.True(Logged("JQ_MATERIAL_ERROR") && Logged("JQ_SPAWNED"));
    }
}

public class RoundTests
{
    [Fact]
    public void NothingAttachesBeforeLandingAndTheShipLeavingRemovesTheQueen()
    {
        var game = Start();
        // Spawned before landing, she only logs the loading-or-orbit phase and attaches once Land
        // is called.
        var queen = game.Spawn(Level.QueenSpawn); game.Run(1f);
        Assert.True(Logged("JQ_RUNTIME_PHASE: loading-or-orbit"));
        Assert.False(Logged("JQ_SPAWNED"));
        game.Land(); game.Run(.1f);
        Assert.True(Logged("JQ_SPAWNED") && Logged("JQ_RUNTIME_PHASE: landed"));
        game.Leave(); game.Run(.1f);
        Assert.False(queen);
        // Right after leaving, one controller is still counted; a second later it is gone.
        Assert.Equal(1, Controllers(game));
        game.Run(1f);
        Assert.Equal(0, Controllers(game));
    }
}
