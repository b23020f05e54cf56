/*
 * Checks the engine recovery policy: the start decision needs every one of its conditions, and
 * each recorded attempt doubles the wait before the next one, capped at an hour.
 */
namespace VallaNix.Tests;

public class EngineRecoveryPolicyTests
{
    [Fact]
    public void CanStartNeedsEveryCondition()
    {
        var now = DateTimeOffset.UtcNow;
        // NextAttemptAt equals now, so the state is exactly due, and the baseline call shows that
        // being due at that instant is enough.
        var due = new EngineRecoveryState(1, now);
        Assert.True(EngineRecoveryPolicy.CanStart("stopped", true, true, false, due, now));
        // Each following call changes one argument from the baseline. Here only the state's case
        // differs, so the comparison is case-sensitive.
        Assert.False(EngineRecoveryPolicy.CanStart("Stopped", true, true, false, due, now));
        Assert.False(EngineRecoveryPolicy.CanStart("stopped", false, true, false, due, now));
        Assert.False(EngineRecoveryPolicy.CanStart("stopped", true, false, false, due, now));
        Assert.False(EngineRecoveryPolicy.CanStart("stopped", true, true, true, due, now));
        Assert.False(EngineRecoveryPolicy.CanStart("stopped", true, true, false, due, now.AddSeconds(-1)));
    }

    [Fact]
    public void RecordAttemptDoublesTheWaitUpToAnHour()
    {
        var now = DateTimeOffset.UtcNow;
        var state = new EngineRecoveryState(0, DateTimeOffset.MinValue);
        // Starting from zero attempts, the waits go 1, 2, 4, 8, 16 and 32 minutes. Doubling 32
        // would give 64, which is clipped to 60, and 60 stays there.
        foreach (var minutes in new[] { 1, 2, 4, 8, 16, 32, 60, 60 })
        {
            state = EngineRecoveryPolicy.RecordAttempt(state, now);
            Assert.Equal(TimeSpan.FromMinutes(minutes), state.NextAttemptAt - now);
        }
        // Eight recordings leave the count at seven; the seventh is the first attempt whose wait
        // reaches the 60-minute cap.
        Assert.Equal(7, state.Attempts);
    }
}
