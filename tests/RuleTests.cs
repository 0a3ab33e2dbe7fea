
/*
 * Exercises the pure rule classes directly, without a running game: the charge phases, dialogue
 * and shuffle choice, hearing ranges, the vision cone, target priority, wall sliding, movement
 * sound and channel names. The assembly attribute turns off parallel runs for every test,
 * including those in the other files. Those tests share static state such as the log, LethalLib's
 * enemy list, Imperium's player sets and the current culture.
 */
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ChargeStateTests
{
    /// <summary>
    /// Detect and then Aligned leave the state in Windup with the given length.
    /// </summary>
    static ChargeState InWindup(float windup = 1f) { var s = new ChargeState { WindupSeconds = windup }; s.Detect(); s.Aligned(); return s; }
    /// <summary>
    /// A zero windup finished with the dialogue done, then a charge from (0, 0) toward (0, 10),
    /// straight along +z.
    /// </summary>
    static ChargeState Charging() { var s = InWindup(0f); s.AdvanceWindup(0f, true); Assert.True(s.BeginCharge(0, 0, 0, 10)); return s; }

    [Fact]
    public void PhasesWalkFromRoamingThroughChargeAndBack()
    {
        var s = new ChargeState { WindupSeconds = .5f };
        s.Detect(); Assert.Equal(ChargeState.Phase.Turning, s.Current);
        s.Aligned(); Assert.Equal(ChargeState.Phase.Windup, s.Current);
        Assert.True(s.AdvanceWindup(.5f, true));
        Assert.True(s.BeginCharge(0, 0, 3, 4));
        // The target (3, 4) is five units away, so the direction becomes (0.6, 0.8). Sequence is 1
        // after the first charge.
        Assert.Equal((ChargeState.Phase.Charging, .6f, .8f, 1u), (s.Current, s.DirectionX, s.DirectionZ, s.Sequence));
        // A commit of 25 with the third flag set returns her to Turning, and losing the target
        // then goes back to Roaming.
        s.CommitMovement(25f, false, true); Assert.Equal(ChargeState.Phase.Turning, s.Current);
        s.LoseTarget(); Assert.Equal(ChargeState.Phase.Roaming, s.Current);
    }

    [Fact]
    public void CallsInTheWrongPhaseDoNothing()
    {
        var s = new ChargeState();
        // Every call made from Roaming is either ignored or returns false.
        s.Aligned(); s.Land(); s.LoseTarget(); s.FinishRepositioning(true);
        Assert.False(s.AdvanceWindup(5f, true)); Assert.False(s.BeginCharge(0, 0, 1, 1)); Assert.False(s.AcceptPlayerHit(1)); Assert.False(s.EnvironmentalDeath());
        s.CommitMovement(1f, true, false);
        Assert.Equal(ChargeState.Phase.Roaming, s.Current);
    }

    [Fact]
    public void WindupNeedsBothTheTimeAndTheFinishedDialogue()
    {
        var s = InWindup(1f);
        // Elapsed time alone is not enough while the dialogue is unfinished, and a charge is
        // refused meanwhile.
        Assert.False(s.AdvanceWindup(1f, false));
        Assert.False(s.BeginCharge(0, 0, 1, 1));
        // Elapsed time is kept across calls, so a later zero step with the dialogue finished
        // completes the windup. A step of .9 against 1 does not, and a negative windup counts as
        // already over.
        Assert.True(s.AdvanceWindup(0f, true));
        Assert.False(InWindup(1f).AdvanceWindup(.9f, true));
        Assert.True(InWindup(-3f).AdvanceWindup(0f, true));
    }

    [Fact]
    public void ANearTargetRefusesTheChargeAndStaysInWindup()
    {
        var s = InWindup(0f); s.AdvanceWindup(0f, true);
        // A target .0005 away is too close to give a direction, so the state stays in Windup; a
        // target one unit away succeeds.
        Assert.False(s.BeginCharge(0, 0, .0005f, 0));
        Assert.Equal(ChargeState.Phase.Windup, s.Current);
        Assert.True(s.BeginCharge(0, 0, 1, 0));
    }

    [Fact]
    public void RequestedStepIsCappedByTheDistanceLeft()
    {
        var s = Charging(); s.Speed = 35.7f; s.MaximumDistance = 25f;
        // 35.7 × 0.02 = 0.714.
        Assert.Equal(.714f, s.RequestedStep(.02f), 4);
        s.CommitMovement(24.5f, false, true);
        // After 24.5 of 25 units only 0.5 remain, however long the step. A negative speed requests
        // nothing.
        Assert.Equal(.5f, s.RequestedStep(1f), 4);
        s.Speed = -1f; Assert.Equal(0f, s.RequestedStep(1f));
    }

    [Fact]
    public void CommitMovementLetsLostSupportBeatBlockingAndThrowsOnNegativeDistance()
    {
        // The second flag set with the third clear gives Falling, while both set gives Turning, so
        // losing support wins over being blocked.
        var s = Charging(); s.CommitMovement(1f, true, false);
        Assert.Equal(ChargeState.Phase.Falling, s.Current);
        var blocked = Charging(); blocked.CommitMovement(1f, true, true);
        Assert.Equal(ChargeState.Phase.Turning, blocked.Current);
        Assert.Throws<ArgumentOutOfRangeException>(() => Charging().CommitMovement(-1f, false, true));
    }

    [Fact]
    public void EachPlayerIsHitOncePerCharge()
    {
        var s = Charging();
        // Player 3 is accepted once per charge. After a blocked stop, realigning and a new charge,
        // that player can be hit again.
        Assert.True(s.AcceptPlayerHit(3)); Assert.False(s.AcceptPlayerHit(3)); Assert.True(s.AcceptPlayerHit(4));
        s.CommitMovement(1f, true, true); s.Aligned(); s.AdvanceWindup(5f, true); s.BeginCharge(0, 0, 1, 0);
        Assert.True(s.AcceptPlayerHit(3));
    }

    [Fact]
    public void DeadHasNoWayOut()
    {
        // A zero commit with neither flag set leads to a state where EnvironmentalDeath succeeds.
        // Once Dead, no later transition leaves it.
        var s = Charging(); s.CommitMovement(0f, false, false);
        Assert.True(s.EnvironmentalDeath());
        s.BeginFalling(); s.BeginRepositioning(); s.Land(); s.Detect();
        Assert.Equal(ChargeState.Phase.Dead, s.Current);
    }

    [Fact]
    public void BadDeltasThrow()
    {
        var s = InWindup();
        // NaN, infinity and negative deltas each throw from both methods.
        foreach (float bad in new[] { float.NaN, float.PositiveInfinity, -.01f })
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => s.AdvanceWindup(bad, true));
            Assert.Throws<ArgumentOutOfRangeException>(() => s.RequestedStep(bad));
        }
    }
}

public class DialogueChoiceTests
{
    [Fact]
    public void MapSkipsThePreviousIndex()
    {
        // The third argument is shifted past the previous index, the second argument. With 4 items
        // and previous 1, roll 1 gives 2 and roll 0 stays 0; with previous -1 the roll is used
        // unchanged.
        Assert.Equal(2, DialogueChoice.Map(4, 1, 1));
        Assert.Equal(0, DialogueChoice.Map(4, 1, 0));
        Assert.Equal(3, DialogueChoice.Map(4, -1, 3));
        // One item with previous 0 still returns 0. A roll of 3 is out of range when one of 4
        // indices is excluded, and so is any call with a count of 0.
        Assert.Equal(0, DialogueChoice.Map(1, 0, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => DialogueChoice.Map(4, 1, 3));
        Assert.Throws<ArgumentOutOfRangeException>(() => DialogueChoice.Map(0, -1, 0));
    }

    [Fact]
    public void ShuffleCycleDealsEveryItemOncePerDeckAndNeverRepeatsAcrossDecks()
    {
        // With seed 7, each of 50 decks of five must be a permutation, and no deck may open with
        // the item that closed the deck before it.
        var random = new System.Random(7); var cycle = new ShuffleCycle(5); int last = -1;
        for (int deck = 0; deck < 50; deck++)
        {
            var dealt = Enumerable.Range(0, 5).Select(_ => cycle.Next(random.Next)).ToList();
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, dealt.OrderBy(i => i));
            Assert.NotEqual(last, dealt[0]);
            last = dealt[4];
        }
    }

    [Fact]
    public void ANewDeckThatWouldOpenWithThePreviousItemIsSwapped()
    {
        // An identity roll keeps the deck in order, so the second deck would open with the last item of the first.
        var cycle = new ShuffleCycle(3); Func<int, int> keep = n => n - 1;
        Assert.Equal(new[] { 0, 1, 2 }, Enumerable.Range(0, 3).Select(_ => cycle.Next(keep)));
        // The first deck closed with 2, so the next deal must differ from it.
        Assert.NotEqual(2, cycle.Next(keep));
    }
}

public class RuleClassTests
{
    [Fact]
    public void HearingRanges()
    {
        // Steps: 2 with both flags set, 16 with only the second, and 8 with neither.
        Assert.Equal((2f, 16f, 8f), (JunkerQueenMod.HearingRanges.Steps(true, true), JunkerQueenMod.HearingRanges.Steps(false, true), JunkerQueenMod.HearingRanges.Steps(false, false)));
        // Voice: a negative amplitude gives the base of 8, while .25 gives 24 and 1/16 gives 16.
        Assert.Equal(8f, JunkerQueenMod.HearingRanges.Voice(-1f));
        Assert.Equal(24f, JunkerQueenMod.HearingRanges.Voice(.25f), 3);
        Assert.Equal(16f, JunkerQueenMod.HearingRanges.Voice(1f / 16f), 3);
        // Noise: a loudness of .25 gives 18 and a negative one 12. A loudness of 5 with the flag
        // set gives 28 × .65.
        Assert.Equal(18f, JunkerQueenMod.HearingRanges.Noise(.25f, false), 3);
        Assert.Equal(28f * .65f, JunkerQueenMod.HearingRanges.Noise(5f, true), 3);
        Assert.Equal(12f, JunkerQueenMod.HearingRanges.Noise(-1f, false));
    }

    [Fact]
    public void VisionConeIsTheFullWidthAndIgnoresZeroVectors()
    {
        // With forward (0, 1), the direction (1, 1.01) is just under 45 degrees off and inside a
        // 90-degree cone, while (1, .99) is just over and outside. The angle is therefore the full
        // width, 45 degrees each side.
        Assert.True(VisionCone.Contains(0, 1, 1, 1.01f, 90));
        Assert.False(VisionCone.Contains(0, 1, 1, .99f, 90));
        // Straight behind is outside, and a zero forward or zero direction is never inside.
        Assert.False(VisionCone.Contains(0, 1, 0, -1, 120));
        Assert.False(VisionCone.Contains(0, 0, 0, 1, 120));
        Assert.False(VisionCone.Contains(0, 1, 0, 0, 120));
    }

    [Fact]
    public void TargetPriorityNeedsARivalUnderEightyPercentAsFar()
    {
        // With no current target, or with the second flag set, any visible player is taken.
        // Otherwise, with 100 for the current target, 63 switches and 64 does not: the values
        // behave as squared distances, 0.8 squared being 0.64.
        Assert.True(TargetPriority.SwitchToVisible(false, false, 1f, 100f));
        Assert.True(TargetPriority.SwitchToVisible(true, true, 1f, 100f));
        Assert.True(TargetPriority.SwitchToVisible(true, false, 100f, 63f));
        Assert.False(TargetPriority.SwitchToVisible(true, false, 100f, 64f));
    }

    [Fact]
    public void WallSlideRemovesOnlyTheInwardPart()
    {
        // Against the normal (0, 1), the inward -1 along z is removed. Moving away keeps (1, 1), a
        // normal of length 2 gives the same result, and a zero normal stops the movement.
        WallSlideMath.Project(1, -1, 0, 1, out float x, out float z); Assert.Equal((1f, 0f), (x, z));
        WallSlideMath.Project(1, 1, 0, 1, out x, out z); Assert.Equal((1f, 1f), (x, z));
        WallSlideMath.Project(1, -1, 0, 2, out x, out z); Assert.Equal((1f, 0f), (x, z));
        WallSlideMath.Project(1, 1, 0, 0, out x, out z); Assert.Equal((0f, 0f), (x, z));
    }

    [Fact]
    public void MovementSoundPlaysOnlyWhileMovingInCalmPhases()
    {
        foreach (ChargeState.Phase p in Enum.GetValues(typeof(ChargeState.Phase)))
        {
            // Only Roaming, Turning and Repositioning are calm phases. In them either flag plays
            // the sound, and with neither flag set nothing ever plays.
            bool calm = p == ChargeState.Phase.Roaming || p == ChargeState.Phase.Turning || p == ChargeState.Phase.Repositioning;
            Assert.Equal(calm, MovementSoundRules.ShouldPlay(p, true, false));
            Assert.Equal(calm, MovementSoundRules.ShouldPlay(p, false, true));
            Assert.False(MovementSoundRules.ShouldPlay(p, false, false));
        }
    }

    [Fact]
    public void ChannelsAreScopedByKindAndId()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        try
        {
            // Under ar-SA the id still prints as plain digits, so the channel name does not follow
            // the current culture. The finally restores the culture for later tests.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("ar-SA");
            Assert.Equal("AJ.JQ.State.v2.12345", QueenScope.Channel("State", 12345));
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        // Different ids give different channels for the same kind.
        Assert.NotEqual(QueenScope.Channel("Voice", 1), QueenScope.Channel("Voice", 2));
    }
}
