/*
 * Runs a host and a client, each loaded from the built output into its own load context and
 * reached through dynamic, and checks what crosses between them. The checks cover the client's
 * replica following host snapshots, voice lines, kills taken on the client and confirmed on the
 * host, and the rejection of replayed or foreign messages. A separate single-peer test covers the
 * Imperium hooks. Lobby starts both peers, lands, spawns one queen and runs a tenth of a second.
 * Hunted reroutes the client's outgoing traffic so that kill acknowledgements wait in a list until
 * the test hands them to the host.
 */
using System.Reflection;

/// <summary>A host and a client as the start runs them, each in its own load context.</summary>
public class PeerTests
{
    /// <summary>
    /// x and z place the queen, by default at (-8, 0, -3). id is her network id, which looks her up
    /// on either peer.
    /// </summary>
    static Lobby Lobby(out dynamic host, out dynamic client, out ulong id, float x = -8, float z = -3)
    {
        var lobby = new Lobby(Built, Directory.CreateTempSubdirectory("jq-config").FullName, echo: _ => { });
        host = lobby.Host; client = lobby.Client;
        lobby.Land(); id = lobby.Spawn(x, 0, z); lobby.Run(.1f);
        return lobby;
    }
    /// <summary>
    /// Counts the log lines on one peer that contain the tag.
    /// </summary>
    static int Count(dynamic peer, string tag) => ((string[])peer.Log).Count(l => l.Contains(tag));

    [Fact]
    public void TheClientsQueenFollowsTheHostsSnapshotsAndShakesWithItsCharge()
    {
        var lobby = Lobby(out dynamic host, out dynamic client, out ulong id);
        // The client's navigation agent stays off, because its queen only follows what the host
        // sends.
        Assert.False((bool)client.Queen(id).agent.enabled);
        // Putting the client's player at (-8, 0, 3), six units from her along z, must set off a
        // charge that shakes the client's HUD.
        client.Move(-8f, 0f, 3f, 0f, -1f);
        Assert.True(RunUntil(lobby.Run, 6f, () => client.Hud.shakes.Count > 0));
        // Exactly one charge begins on the host.
        Assert.Equal(1, Count(host, "JQ_CHARGE_BEGIN"));
        lobby.Run(4f);
        dynamic a = host.Queen(id).transform.position, b = client.Queen(id).transform.position;
        Assert.True(Math.Abs((float)a.z + 3f) > 2f);
        // After she has moved more than 2 units from z = -3, the two copies must agree
        // horizontally within 1.2 × 0.05 + 0.01 = 0.07 units.
        Assert.InRange((float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z)), 0f, 1.2f * .05f + .01f);
    }

    [Fact]
    public void VoiceLinesReachTheClientAndTheDeathLineOutlivesTheReplica()
    {
        var lobby = Lobby(out dynamic host, out dynamic client, out ulong id);
        client.Move(-8f, 0f, 3f, 0f, -1f);
        // A voice clip whose name ends in -Oi must play on the client within three seconds.
        Assert.True(RunUntil(lobby.Run, 3f, () => ((string[])client.Heard()).Any(n => n.EndsWith("-Oi"))));

        // A second lobby with the queen at (4, 0, -3). After the host's player moves, the test
        // waits up to eight seconds for her to be gone on the host.
        lobby = Lobby(out host, out client, out id, 4, -3);
        host.Move(10f, 0f, 1f, -1f, 0f);
        Assert.True(RunUntil(lobby.Run, 8f, () => host.Queen(id) == null));
        // The client's replica is gone as well, yet the prolonged-screaming line still starts
        // there within 0.2 seconds.
        Assert.True(client.Queen(id) == null);
        Assert.True(RunUntil(lobby.Run, .2f, () => ((string[])client.Heard()).Any(n => n.StartsWith("Junker_Queen_-_(prolonged_screaming)"))));
    }

    /// <summary>The client's player stands in front of her; the client's acknowledgements are held back for the test to pass on.</summary>
    static Lobby Hunted(out dynamic host, out dynamic client, List<(string name, byte[] bytes)> acks)
    {
        var lobby = Lobby(out host, out client, out _);
        dynamic h = host;
        // Messages whose name contains .KillAck. are kept in acks. Every other message goes
        // straight to the host's Receive, so the host gets everything except the acknowledgements.
        client.Network.Transport = (Action<ulong, string, ulong, byte[]>)((to, name, from, bytes) => { if (name.Contains(".KillAck.")) acks.Add((name, bytes)); else h.Network.Receive(name, from, bytes); });
        client.Move(-8f, 0f, 3f, 0f, -1f);
        return lobby;
    }

    [Fact]
    public void AHitOnTheClientsPlayerIsTakenThereAndItsKillIsConfirmedOnTheHost()
    {
        var acks = new List<(string name, byte[] bytes)>();
        var lobby = Hunted(out dynamic host, out dynamic client, acks);
        // The first hit leaves the client's player at 50 health; within 20 seconds that player is
        // dead.
        Assert.True(RunUntil(lobby.Run, 8f, () => (int)client.Local.health == 50));
        Assert.True(RunUntil(lobby.Run, 20f, () => (bool)client.Local.isPlayerDead));
        lobby.Run(.1f);
        // While the acknowledgements are still held, the host has confirmed nothing.
        Assert.Equal(0, Count(host, "JQ_KILL_CONFIRMED"));
        // Handing them over as sender 1, the client, confirms the kill exactly once, and
        // JQ_KILL_PLAYED follows.
        foreach (var (name, bytes) in acks) host.Network.Receive(name, 1UL, bytes);
        lobby.Run(.1f);
        Assert.Equal(1, Count(host, "JQ_KILL_CONFIRMED"));
        Assert.True(RunUntil(lobby.Run, 6f, () => Count(host, "JQ_KILL_PLAYED") > 0));
        // The host's copy of that player keeps 100 health, because the damage was taken only on
        // the client.
        Assert.Equal(100, (int)host.Remote.health);
    }

    [Fact]
    public void ForeignSendersRepeatedSerialsAndWrongAcknowledgementsAreIgnored()
    {
        var acks = new List<(string name, byte[] bytes)>();
        var lobby = Hunted(out dynamic host, out dynamic client, acks);
        Assert.True(RunUntil(lobby.Run, 8f, () => (int)client.Local.health == 50));
        // Takes the first Damage message the host sent; its channel and bytes are replayed below.
        var (_, channel, _, damage) = lobby.Sent.First(m => m.name.Contains(".Damage."));
        // The same bytes again, carrying the same serial, leave health at 50.
        client.Network.Receive(channel, 0UL, damage); lobby.Run(.1f);
        Assert.Equal(50, (int)client.Local.health);
        // The serial is the first four bytes. A copy raised by one and sent from the foreign
        // sender 2 is refused as well.
        byte[] next = (byte[])damage.Clone(); BitConverter.GetBytes(BitConverter.ToUInt32(damage, 0) + 1).CopyTo(next, 0);
        client.Network.Receive(channel, 2UL, next); lobby.Run(.1f);
        Assert.Equal(50, (int)client.Local.health);
        Assert.True(RunUntil(lobby.Run, 20f, () => (bool)client.Local.isPlayerDead));
        lobby.Run(.1f);
        // The client acknowledges the kill; the same acknowledgement from a client the hit was not sent to queues nothing.
        var (ackChannel, ack) = acks.Last();
        // The byte at offset 4, read as a bool, is true for this acknowledgement.
        Assert.True(BitConverter.ToBoolean(ack, 4));
        host.Network.Receive(ackChannel, 2UL, ack); lobby.Run(.1f);
        Assert.Equal(0, Count(host, "JQ_KILL_CONFIRMED"));
        // Only from sender 1 is it confirmed, and only once.
        host.Network.Receive(ackChannel, 1UL, ack); lobby.Run(.1f);
        Assert.Equal(1, Count(host, "JQ_KILL_CONFIRMED"));
    }
}

public class ImperiumTests
{
    [Fact]
    public void PlayersItHidesAreIgnoredAndASpawnRefreshesItsEntities()
    {
        // A single peer from the built output. The remote player is moved outside, so only player
        // 0 can be noticed.
        dynamic game = Lobby.Peer("", Built, Directory.CreateTempSubdirectory("jq-config").FullName, 0, true, _ => { });
        game.Land(); game.Remote.isInsideFactory = false;
        ulong id = game.SpawnQueen(-8f, 0f, -3f, 0UL); game.Run(.1f);
        // Spawning refreshes the entity list, with the queen tracked.
        Assert.Contains(((string[])game.Log), l => l.Contains("JQ_IMPERIUM_ENTITIES_REFRESH: tracked=true"));
        // The type the controller finds: the first loaded assembly that holds it.
        Type imperium = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("Imperium.Imperium")).First(t => t != null);
        object players = imperium.GetProperty("PlayerManager").GetValue(null);
        // Reads a named field of the player manager and returns the HashSet<ulong> behind its
        // Value property. The test edits these same sets, and her behaviour shows they are what
        // the controller reads.
        HashSet<ulong> Set(string name) { object binding = players.GetType().GetField(name).GetValue(players); return (HashSet<ulong>)binding.GetType().GetProperty("Value").GetValue(binding); }
        bool Noticed(float seconds)
        {
            // Walks player 0 along +z from z = 3 at half a unit per second, one frame at a time,
            // then reports whether she locked aim or went to investigate. The log only grows, so
            // once a call returns true every later call does too, and the unnoticed checks must
            // come first.
            for (float t = 0; t < seconds; t += Game.FrameSeconds) { game.Move(-8f, 0f, 3f + t * .5f, 0f, -1f); game.Run(Game.FrameSeconds); }
            return ((string[])game.Log).Any(l => l.Contains("JQ_AIM_LOCKED") || l.Contains("JQ_NOISE_INVESTIGATE"));
        }
        // The finally clears both sets so that no entry carries over into later tests, which share
        // this static state.
        try
        {
            Set("untargetablePlayers").Add(0);
            Assert.False(Noticed(2f));
            Set("untargetablePlayers").Clear(); Set("invisiblePlayers").Add(0);
            Assert.False(Noticed(2f));
            Set("invisiblePlayers").Clear();
            Assert.True(Noticed(3f));
        }
        finally { Set("untargetablePlayers").Clear(); Set("invisiblePlayers").Clear(); }

        var plain = Start(); plain.Land();
        plain.Spawn(Level.QueenSpawn); plain.Run(.1f);
        Assert.True(Logged("JQ_SPAWNED"));
        // A game from Start logs no JQ_IMPERIUM line at all.
        Assert.False(Logged("JQ_IMPERIUM"));
    }
}
