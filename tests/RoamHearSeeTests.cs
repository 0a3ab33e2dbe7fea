
/// <summary>
/// Runs a landed game with a single queen and checks how she behaves on her own. She roams between
/// nodes while speaking, waits at a closed door before opening it and leaves a locked one shut, is
/// drawn by noises, steps and speech according to their range and loudness, and sees and picks
/// targets. Moving both players out of the facility keeps them from being noticed, so each test
/// brings a player back by placing it and setting isInsideFactory. Her decisions are read through
/// Phase, Field and the log.
/// </summary>
public class RoamTests
{
    [Fact]
    public void AloneSheWalksTheNodesTalksAndOpensAClosedDoorAfterWaiting()
    {
        var game = Start(); game.Land();
        // Both players are outside, so nothing interrupts her roaming.
        game.Local.isInsideFactory = game.Remote.isInsideFactory = false;
        var queen = game.Spawn(Level.QueenSpawn);
        var visited = new HashSet<GameObject>(); float nearDoor = -1, opened = -1;
        var voices = Voices(game, 45f);
        Assert.Contains(voices, v => v.name.StartsWith("Roam-"));
        // On every frame, any node within one unit of her counts as visited; three distinct nodes
        // are needed within 60 seconds.
        RunUntil(game, 60f, () => visited.Count >= 3, () =>
        {
            foreach (GameObject node in game.Level.Nodes) if ((node.transform.position - queen.transform.position).magnitude < 1f) visited.Add(node);
        });
        Assert.True(visited.Count >= 3);

        game = Start(); game.Land();
        game.Local.isInsideFactory = game.Remote.isInsideFactory = false;
        queen = game.Spawn(new Vector3(-6, 0, 0));
        var door = game.Level.Door.GetComponent<AnimatedObjectTrigger>();
        RunUntil(game, 60f, () => door.boolValue, () =>
        {
            // Records when she first comes within 2 units of x = -4, z = 0 on each axis, and when
            // the door shows open.
            if (nearDoor < 0 && Mathf.Abs(queen.transform.position.x + 4) < 2f && Mathf.Abs(queen.transform.position.z) < 2f) nearDoor = Time.time;
            if (door.boolValue) opened = Time.time;
        });
        Assert.True(Logged("JQ_ROAM_DOOR_OPEN: waited 3 seconds"));
        // The log says she waited 3 seconds, so the time from first reaching the door to its
        // opening must be at least 2.9 seconds, which leaves slack for frame steps.
        Assert.True(nearDoor > 0 && opened - nearDoor >= 2.9f, nearDoor + " " + opened);
    }

    [Fact]
    public void ALockedDoorIsNotOpened()
    {
        var game = Start(); game.Land();
        game.Local.isInsideFactory = game.Remote.isInsideFactory = false;
        // Locked, the door stays shut for 40 seconds and no opening is logged.
        game.Level.Door.isLocked = true;
        game.Spawn(new Vector3(-6, 0, 0)); game.Run(40f);
        Assert.False(game.Level.Door.GetComponent<AnimatedObjectTrigger>().boolValue);
        Assert.False(Logged("JQ_ROAM_DOOR_OPEN"));
    }
}

public class HearingTests
{
    /// <summary>A Queen at x = -8, z = 0 facing +z, in line with the doorway, with the players out of the facility.</summary>
    static (Game, EnemyAI) Alone()
    {
        var game = Start(); game.Land();
        game.Local.isInsideFactory = game.Remote.isInsideFactory = false;
        var queen = game.Spawn(new Vector3(-8, 0, 0)); game.Run(.06f);
        return (game, queen);
    }

    [Fact]
    public void ANoiseInRangeDrawsHerAndATooQuietOrBlockedOneDoesNot()
    {
        var (game, queen) = Alone();
        // Five units away, a loudness of .05 is too quiet.
        game.Rounds.MakeNoise(new Vector3(-8, 0, -5), 30f, .05f); game.Run(.5f);
        Assert.False(Logged("JQ_NOISE_INVESTIGATE"));
        // From (4, 0, 0), twelve units away beyond the closed door, a loudness of .1 is not heard.
        game.Rounds.MakeNoise(new Vector3(4, 0, 0), 30f, .1f); game.Run(.5f);
        Assert.False(Logged("JQ_NOISE_INVESTIGATE"));
        // A loudness of .4 at the first spot draws her to within a unit of it inside 8 seconds,
        // with a single investigation line.
        game.Rounds.MakeNoise(new Vector3(-8, 0, -5), 30f, .4f);
        Assert.True(RunUntil(game, 8f, () => (queen.transform.position - new Vector3(-8, 0, -5)).magnitude < 1f));
        Assert.Single(Lines("JQ_NOISE_INVESTIGATE"));

        (game, queen) = Alone();
        // With the door opened, the same .1 noise from (4, 0, 0) is heard, so it was the door that
        // blocked it.
        game.Level.Door.OpenDoorAsEnemy(true);
        game.Rounds.MakeNoise(new Vector3(4, 0, 0), 30f, .1f); game.Run(.5f);
        Assert.True(Logged("JQ_NOISE_INVESTIGATE"));
    }

    [Fact]
    public void StepsAreHeardByTheirRangeAndTalkingByItsAmplitude()
    {
        // Each call starts a new queen, places the local player inside the facility at the given
        // spot and applies make on every frame, for up to 2 seconds or until an investigation is
        // logged.
        bool Heard(System.Action<GameNetcodeStuff.PlayerControllerB> make, Vector3 at)
        {
            var (game, queen) = Alone();
            var p = Place(game.Local, at); p.isInsideFactory = true;
            RunUntil(game, 2f, () => Logged("JQ_NOISE_INVESTIGATE"), () => make(p));
            return Logged("JQ_NOISE_INVESTIGATE");
        }
        // Moves the player three hundredths of a unit to the left on each frame.
        System.Action<GameNetcodeStuff.PlayerControllerB> walk = p => p.transform.position += Vector3.left * .03f;
        // Walking about 5.6 units away is heard. Crouched at 5 units it is not, and standing still
        // makes no sound.
        Assert.True(Heard(walk, new Vector3(-9, 0, -5.5f)));
        Assert.False(Heard(p => { p.isCrouching = true; walk(p); }, new Vector3(-8, 0, -5f)));
        Assert.False(Heard(p => { }, new Vector3(-9, 0, -5.5f)));
        // Speech at amplitude .25 carries to the player about 6.3 units away, well inside the
        // 24-unit voice range that RuleClassTests expects at that amplitude.
        Assert.True(Heard(p => { p.voicePlayerState.IsSpeaking = true; p.voicePlayerState.Amplitude = .25f; }, new Vector3(-11, 0, -5.5f)));
    }
}

public class SightTests
{
    /// <summary>
    /// Puts the queen at (0, 0, -3) facing +z, with both players outside.
    /// </summary>
    static (Game, EnemyAI) Facing(string config = null)
    {
        var game = Start(config: config); game.Land();
        var queen = game.Spawn(new Vector3(0, 0, -3));
        game.Local.isInsideFactory = game.Remote.isInsideFactory = false;
        game.Run(.06f);
        return (game, queen);
    }

    [Fact]
    public void APlayerInFrontInRangeWithAClearLineIsTargeted()
    {
        var (game, _) = Facing();
        Place(game.Local, new Vector3(0, 0, 5)).isInsideFactory = true;
        // A player at (0, 0, 5), eight units ahead, moves her out of Roaming within a second and
        // becomes her target.
        Assert.True(RunUntil(game, 1f, () => Phase(game) != ChargeState.Phase.Roaming));
        Assert.Same(game.Local, Field<GameNetcodeStuff.PlayerControllerB>(game, "target"));

        // Behind her at z = -5.5, or off to the side at (-8, 0, 0), the player leaves her Roaming
        // for half a second.
        foreach (Vector3 unseen in new[] { new Vector3(0, 0, -5.5f), new Vector3(-8, 0, 0) })
        {
            (game, _) = Facing();
            Place(game.Local, unseen).isInsideFactory = true;
            Assert.False(RunUntil(game, .5f, () => Phase(game) != ChargeState.Phase.Roaming));
        }
    }

    [Fact]
    public void TheNearerIsChosenAndARivalMustBeUnderEightyPercentAsFar()
    {
        var (game, _) = Facing("[Movement]\nRotationSpeed = 1\n");
        // Measured from (0, 0, -3), the local player is 8.54 away and the remote one 10.44, so
        // local wins. At (2.2, 0, 4.6) the remote is 7.91 away, 93% as far, which is not enough.
        // At (1.8, 0, 3.4) it is 6.65 away, 78% as far, so she switches.
        Place(game.Local, new Vector3(-3, 0, 5)).isInsideFactory = true;
        Place(game.Remote, new Vector3(3, 0, 7)).isInsideFactory = true;
        game.Run(.3f);
        Assert.Same(game.Local, Field<GameNetcodeStuff.PlayerControllerB>(game, "target"));
        Place(game.Remote, new Vector3(2.2f, 0, 4.6f)); game.Run(.3f);
        Assert.Same(game.Local, Field<GameNetcodeStuff.PlayerControllerB>(game, "target"));
        Place(game.Remote, new Vector3(1.8f, 0, 3.4f)); game.Run(.3f);
        Assert.Same(game.Remote, Field<GameNetcodeStuff.PlayerControllerB>(game, "target"));
    }

    [Fact]
    public void AVisiblePlayerSheCannotReachIsRejectedForEightSeconds()
    {
        var game = Start(); game.Land();
        game.Remote.isInsideFactory = false;
        var queen = game.Spawn(new Vector3(11, 0, -1));
        game.Run(.06f);
        // She faces +x with the player six units ahead and two units lower, visible but out of
        // reach.
        queen.transform.rotation = Quaternion.LookRotation(Vector3.right);
        Place(game.Local, new Vector3(17, -2, -1));
        // Held in place facing him, she sees him on every frame.
        System.Action hold = () => { queen.transform.position = new Vector3(11, 0, -1); queen.transform.rotation = Quaternion.LookRotation(Vector3.right); };
        Assert.True(RunUntil(game, 3f, () => Logged("JQ_UNREACHABLE_GOAL"), hold));
        float first = Time.time;
        Assert.True(RunUntil(game, 12f, () => Lines("JQ_UNREACHABLE_GOAL").Length > 1, hold));
        // The second rejection comes 7.9 to 10 seconds after the first, which is the eight-second
        // hold plus frame slack.
        Assert.InRange(Time.time - first, 7.9f, 10f);
    }
}
