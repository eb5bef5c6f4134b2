/*
 * Checks TalkGate without a server: a press opens only on a visible screen, and ObserveFloor's
 * tuples show transmission starting, stopping, and a late grant being given back.
 */
using Xunit;

namespace Bisim.Tests;

public sealed class TalkGateTests
{
    [Fact]
    public void FloorFollowsThePressAndTheScreen()
    {
        var gate = new TalkGate();
        Assert.False(gate.Press(visible: false));
        Assert.True(gate.Press(visible: true));
        Assert.False(gate.Press(visible: true));
        Assert.Equal((true, false, false), gate.ObserveFloor(mine: true, visible: true));
        Assert.Equal((false, false, false), gate.ObserveFloor(mine: true, visible: true));
        // Someone else's floor, or none, stops the local transmission.
        Assert.Equal((false, true, false), gate.ObserveFloor(mine: false, visible: true));
        Assert.False(gate.Transmitting);
        // Cancel is false when there is no pending press left to undo.
        Assert.False(gate.Cancel());
    }

    [Fact]
    public void FloorGrantedTooLateIsGivenBack()
    {
        var gate = new TalkGate();
        // Let go before the grant.
        gate.Press(true);
        Assert.True(gate.Cancel());
        // Granted after the cancel, so the third flag asks for the floor to be returned.
        Assert.Equal((false, false, true), gate.ObserveFloor(mine: true, visible: true));
        // Left the screen while transmitting.
        gate.Press(true);
        gate.ObserveFloor(true, true);
        Assert.Equal((false, true, true), gate.ObserveFloor(mine: true, visible: false));
        Assert.False(gate.Transmitting);
    }
}
