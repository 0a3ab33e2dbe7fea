
/// <summary>
/// Runs a simulated level through the queen's charges and sounds and judges each outcome by logged
/// markers, the voice lines played, her position and the player's state. Each ChargeTests case
/// builds its scene with Scene, runs the game until a marker or condition appears within a time
/// cap, then asserts on what happened; a later scene in the same test starts a fresh game.
/// LocalSoundTests build their scenes inline and check the movement scrape, the dialogue volume and
/// mute against the listener, and the screen shake for each bystander.
/// </summary>
public class ChargeTests
{
    /// <summary>A Queen at the spot facing the way given, the local player placed, the other player out of the facility.</summary>
    static (Game, EnemyAI) Scene(Vector3 queenAt, Vector3 facing, Vector3 playerAt, Vector3 playerFacing, string config = null)
    {
        var game = Start(config: config); game.Land();
        game.Remote.isInsideFactory = false;
        // The local player waits far off while she spawns and is placed only after she has been
        // turned, so her first sight of the player comes from the requested facing.
        Place(game.Local, new Vector3(-30, 0, 30));
        var queen = game.Spawn(queenAt); game.Run(.06f);
        queen.transform.rotation = Quaternion.LookRotation(facing);
        Place(game.Local, playerAt, playerFacing);
        return (game, queen);
    }

    [Fact]
    public void ASeenPlayerIsChargedAfterTheDetectionLineAndWindupForTheChargeDistance()
    {
        // She stands at z -3 facing +z with the player 6 m ahead facing her; with ChargeDistance 6
        // the charge ends at -3 + 6 = 3, which the last assertion checks.
        var (game, queen) = Scene(new Vector3(0, 0, -3), Vector3.forward, new Vector3(0, 0, 3), Vector3.back, "[Attack]\nChargeDistance = 6\n");
        var voices = Voices(game, 6f, () => Logged("JQ_CHARGE_END"));
        Assert.Matches("-Oi$", voices[0].name);
        Assert.StartsWith("Ultimate", voices[1].name);
        // The windup must last the longer of 1.3 s and the first line's length plus .15 s, less
        // .03 s of slack; a 1.5 s line needs 1.62 s between aim lock and charge start.
        Assert.True(At("JQ_CHARGE_BEGIN") - At("JQ_AIM_LOCKED") >= Mathf.Max(1.3f, voices[0].length + .15f) - .03f);
        Assert.True(Resources.FindObjectsOfTypeAll<AudioSource>().Single(s => s.name == "JunkerQueenRampageBell").isPlaying);
        Assert.Contains("JQ_CHARGE_END: range distance=6", Lines("JQ_CHARGE_END").Single());
        Assert.Equal(3f, queen.transform.position.z, 1);

        (game, _) = Scene(new Vector3(0, 0, -3), Vector3.forward, new Vector3(0, 0, 3), Vector3.forward);
        Assert.Equal("Behind-ya", Voices(game, 3f, () => Logged("JQ_AIM_LOCKED")).Single().name);
    }

    [Fact]
    public void AChargeStopsAtAWallAndSlidesAlongItAtAnAngle()
    {
        var (game, queen) = Scene(new Vector3(0, 0, 0), Vector3.forward, new Vector3(0, 0, 4), Vector3.back, "[Attack]\nDamage = 0\n");
        Vector3 end = default;
        RunUntil(game, 5f, () => Logged("JQ_CHARGE_END"), () => end = queen.transform.position);
        Assert.Contains("blocked after slide", Lines("JQ_CHARGE_END").Single());
        // Precision 1 rounds both sides to one decimal, so any stop whose z rounds to 5.8 passes;
        // x near 0 shows the head-on charge did not slide.
        Assert.Equal(5.78f, end.z, 1); Assert.Equal(0f, end.x, 1);

        (game, queen) = Scene(new Vector3(0, 0, .3f), new Vector3(3, 0, 4.2f), new Vector3(3, 0, 4.5f), Vector3.back, "[Attack]\nDamage = 0\n");
        RunUntil(game, 5f, () => Logged("JQ_CHARGE_END"), () => end = queen.transform.position);
        Assert.Equal(5.78f, end.z, 1);
        Assert.True(end.x > 4.5f, end.ToString());
    }

    [Fact]
    public void AClosedDoorOnTheChargeLineIsSlammedOpenAndAStepIsClimbed()
    {
        var (game, queen) = Scene(new Vector3(-8, 0, 0), Vector3.right, new Vector3(-1, 0, 0), Vector3.left, "[Attack]\nDamage = 0\n");
        var door = game.Level.Door.GetComponent<AnimatedObjectTrigger>();
        // The door is toggled once before the windup and once during it; once she is past x -3 the
        // test wants a logged slam and boolValue true.
        door.TriggerAnimationNonPlayer();
        Assert.True(RunUntil(game, 5f, () => Phase(game) == ChargeState.Phase.Windup));
        door.TriggerAnimationNonPlayer();
        Assert.True(RunUntil(game, 5f, () => queen.transform.position.x > -3f));
        Assert.True(Logged("JQ_DOOR_SLAM") && door.boolValue);

        (game, queen) = Scene(new Vector3(11, 0, -2), Vector3.forward, new Vector3(11, .4f, 4.5f), Vector3.back, "[Attack]\nDamage = 0\n");
        Assert.True(RunUntil(game, 5f, () => queen.transform.position.z > 3f));
        Assert.Equal(.4f, queen.transform.position.y, 2);
    }

    [Fact]
    public void EachChargeHitsOnceAndAKillQueuesTheKillLineAfterTheDelay()
    {
        var (game, queen) = Scene(new Vector3(0, 0, -3), Vector3.forward, new Vector3(0, 0, 3), Vector3.back, "[Attack]\nChargeDistance = 8\n");
        RunUntil(game, 6f, () => Logged("JQ_CHARGE_END"));
        // Health 50 after the whole charge shows its one hit landed only once.
        Assert.Equal(50, game.Local.health);
        float killed = -1;
        // The per-frame callback notes the first frame the player is dead, and the kill-confirmed
        // marker must match that time to three decimals.
        var voices = Voices(game, 20f, () => Logged("JQ_KILL_PLAYED"), () => { if (killed < 0 && game.Local.isPlayerDead) killed = Time.time; });
        Assert.True(game.Local.isPlayerDead);
        Assert.Equal(killed, At("JQ_KILL_CONFIRMED"), 3);
        var (at, name, _, _) = voices.Last(); var before = voices[voices.Count - 2];
        Assert.StartsWith("Kill-", name);
        // The kill line must start at least 1.5 s after the preceding voice ends, less .03 s of
        // slack.
        Assert.True(at >= before.at + before.length + 1.5f - .03f);
    }

    [Fact]
    public void AChargeOverThePitFallsIntoItAndOneOffAnEdgeLandsOrIsCleanedUp()
    {
        // Charging from x 4 toward the player at x 11 crosses the pit, and the scream must be
        // voiced between x 6 and 8.
        var (game, queen) = Scene(new Vector3(4, 0, -3), Vector3.right, new Vector3(11, 0, -3), Vector3.left);
        var voices = Voices(game, 8f, () => !queen);
        Assert.False(queen);
        Assert.True(Logged("JQ_SUPPORT_LOST"));
        var death = voices.Last();
        Assert.StartsWith("Junker_Queen_-_(prolonged_screaming)", death.name);
        Assert.InRange(death.where.x, 6f, 8f);
        // Her controller outlives her until the death line has played.
        Assert.Equal(1, Controllers(game));
        game.Run(death.length + .3f);
        Assert.Equal(0, Controllers(game));

        (game, queen) = Scene(new Vector3(9, 0, -3), Vector3.right, new Vector3(13, 0, -3), Vector3.left, "[Attack]\nDamage = 0\n");
        Assert.True(RunUntil(game, 8f, () => Logged("JQ_LANDED")));
        Assert.Equal(-2f, queen.transform.position.y, 2);
        Assert.True(RunUntil(game, 2f, () => Logged("JQ_WALL_RECOVERY")));

        (game, queen) = Scene(new Vector3(17, -2, -3), Vector3.right, new Vector3(21, -2, -3), Vector3.left, "[Attack]\nDamage = 0\n");
        Assert.True(RunUntil(game, 15f, () => Logged("JQ_FALL_CLEANUP")));
        Assert.False(queen);
    }

    [Fact]
    public void AfterABlockedChargeSheRecoversAndTwoBlocksInOnePlacePauseCharging()
    {
        var (game, queen) = Scene(new Vector3(0, 0, 0), Vector3.forward, new Vector3(0, 0, 5.5f), Vector3.back, "[Attack]\nDamage = 0\n");
        Assert.True(RunUntil(game, 6f, () => Logged("JQ_WALL_RECOVERY")));
        // A second block at the same place must log a repeated block, then either a fallback or a
        // third aim lock.
        Assert.True(RunUntil(game, 10f, () => Logged("JQ_REPEATED_BLOCK")));
        Assert.True(RunUntil(game, 10f, () => Logged("JQ_RECOVERY_FALLBACK") || Lines("JQ_AIM_LOCKED").Length > 2));
    }
}

public class LocalSoundTests
{
    [Fact]
    public void TheScrapeLoopsWhileSheWalksAndStopsInTheWindup()
    {
        var game = Start(); game.Land();
        game.Remote.isInsideFactory = false;
        Place(game.Local, new Vector3(-10, 0, -5), Vector3.forward);
        var queen = game.Spawn(new Vector3(-8, 0, 3)); game.Run(1f);
        AudioSource Scrape() => Resources.FindObjectsOfTypeAll<AudioSource>().SingleOrDefault(s => s.name == "JunkerQueenMovementScrape");
        Assert.True(Scrape().isPlaying && Scrape().loop);
        // With the player 2.5 m from her along z and facing her, the windup begins, and .1 s later
        // the scrape must have stopped.
        Place(game.Local, new Vector3(-8, 0, 5.5f), Vector3.back);
        Assert.True(RunUntil(game, 5f, () => Phase(game) == ChargeState.Phase.Windup));
        game.Run(.1f);
        Assert.False(Scrape().isPlaying);
    }

    [Fact]
    public void VoicesAreCutBeyondRangeAndMutedOutsideTheFacility()
    {
        var game = Start(); game.Land();
        // The local listener stands far off while the remote player stands next to her, so her
        // dialogue source plays at volume 0 for this listener.
        Place(game.Local, new Vector3(21, -2, 5));
        var queen = game.Spawn(new Vector3(-8, 0, -3));
        Place(game.Remote, new Vector3(-8, 0, 3), Vector3.back);
        AudioSource voice = null;
        Assert.True(RunUntil(game, 5f, () => voice, () => voice = Resources.FindObjectsOfTypeAll<AudioSource>().FirstOrDefault(s => s.name == "JunkerQueenDialogue")));
        Assert.Equal(0f, voice.volume);
        Place(game.Local, queen.transform.position + Vector3.right * 5); game.Run(.1f);
        Assert.Equal((1f, false), (voice.volume, voice.mute));
        game.Local.isInsideFactory = false; game.Run(.1f);
        Assert.True(voice.mute);
    }

    [Fact]
    public void AChargeShakesTheCameraBigNearbySmallFartherAndNotBeyondTwentyFourMetres()
    {
        // Measured from her spawn at (-8, 0, -3), the bystanders stand about 7.3 m, 8.5 m and 30.1
        // m away, so only the last is beyond 24 m.
        foreach (var (bystander, expected) in new[] { (new Vector3(-10, 0, 4), ScreenShakeType.Big), (new Vector3(0, 0, 0), ScreenShakeType.Small), (new Vector3(21, -2, 5), (ScreenShakeType?)null) })
        {
            var game = Start(config: "[Attack]\nChargeDistance = 8\n"); game.Land();
            Place(game.Local, bystander);
            var queen = game.Spawn(new Vector3(-8, 0, -3)); game.Run(.06f);
            queen.transform.rotation = Quaternion.LookRotation(Vector3.forward);
            Place(game.Remote, new Vector3(-8, 0, 4), Vector3.back);
            RunUntil(game, 6f, () => Logged("JQ_CHARGE_END"));
            // Only the first shake counts; the cast to nullable turns an empty list into null for
            // the out-of-range case.
            Assert.Equal(expected, game.Hud.shakes.Cast<ScreenShakeType?>().FirstOrDefault());
        }
    }
}
