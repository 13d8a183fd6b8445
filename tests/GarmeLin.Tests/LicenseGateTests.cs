/*
 * Checks how LicenseGate.Evaluate ranks its refusal flags, which states make the program sleep,
 * and that the blocking states form one unbroken range of the enum.
 */
using GarmeLin.Core;
using Xunit;

namespace GarmeLin.Tests;

public class LicenseGateTests
{
    static readonly DateTime Now = new(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Passes null as the second argument and a fixed version, so only the four flags vary between
    /// calls; only the State of the result is kept.
    /// </summary>
    static GateState State(bool revoked = false, bool enforce = true, bool ended = false, bool wrongMedium = false)
        => LicenseGate.Evaluate(Now, null, "1.0.0", revoked, enforce, ended, wrongMedium).State;

    [Fact]
    public void RefusalsComeInOrderRevokedWrongMediumEndedExpired()
    {
        // All three refusals are set at once and still give Revoked, so revocation outranks the
        // others; each following line drops the previous winner to show the state ranked below it.
        Assert.Equal(GateState.Revoked, State(revoked: true, ended: true, wrongMedium: true));
        Assert.Equal(GateState.WrongMedium, State(ended: true, wrongMedium: true));
        Assert.Equal(GateState.Ended, State(ended: true));
        // No renewal: enforcement decides between Expired and Ok.
        Assert.Equal(GateState.Expired, State());
        Assert.Equal(GateState.Ok, State(enforce: false));
    }

    [Fact]
    public void OnlyExpiredAndWrongMediumSleep()
    {
        foreach (var s in Enum.GetValues<GateState>())
            Assert.Equal(s is GateState.Expired or GateState.WrongMedium, LicenseGate.Sleeps(s));
    }

    [Fact]
    public void TheBlockingRangeHoldsExactlyTheBlockingStates()
    {
        // The App blocks every state from Expired to WrongMedium (MainWindow.Blocks).
        var blocking = new[] { GateState.Expired, GateState.NeedsUpdate, GateState.Revoked, GateState.Ended, GateState.WrongMedium };
        foreach (var s in Enum.GetValues<GateState>())
            Assert.Equal(blocking.Contains(s), s is >= GateState.Expired and <= GateState.WrongMedium);
        Assert.DoesNotContain(State(enforce: false), blocking);
    }
}
