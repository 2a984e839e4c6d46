/*
 * Checks through the plugin host's scripted commands that an opened door is set back to state 0
 * after a delay, force-sent to every peer and logged, while a locked_door stays open and nothing
 * closes with the feature disabled.
 */
using System.Collections.Generic;
using Xunit;

public sealed class AutoDoorsTests : PluginTest
{
    /// <summary>
    /// The door's state in its object data on the host: 1 opened, 0 closed.
    /// </summary>
    private int State(int n) => Host[n].GetInt(ZDOVars.s_state);

    [Fact]
    public void ClosesAnOpenedDoorAfterTheDelayTimedFromWhenItWasFirstSeenOpen()
    {
        Start();
        // #2 is the server's own door, used through its RPC; #3 is Ann's, whose change reaches the server.
        Run("join 1 Ann 0 0", "build wood_door 2 0", "build wood_door 3 0 1", "open #2 1", "wait 2", "open #3 1", "wait 2.8");
        // #2 has been open 4.8 s and #3 2.8 s; half a second later only #2 has closed, and #3
        // closes by 5.3 s too.
        Assert.Equal(1, State(2));
        Assert.Equal(1, State(3));
        Run("wait 0.5");
        Assert.Equal(0, State(2));
        Assert.Equal(1, State(3));
        Assert.Contains(new KeyValuePair<long, ZDOID>(0L, Host[2].m_uid), ZDOMan.instance.ForceSent);
        Assert.Contains("[RHSQOL AutoDoors] CLOSED zdo=" + Host[2].m_uid, Output);
        Run("wait 2");
        Assert.Equal(0, State(3));
        Assert.Contains(new KeyValuePair<long, ZDOID>(0L, Host[3].m_uid), ZDOMan.instance.ForceSent);
    }

    [Fact]
    public void LeavesKeyDoorsOpenAndDropsADoorClosedBeforeItsDeadline()
    {
        Start(false, "[AutoDoors]", "DelaySeconds = 1");
        Run("join 1 Ann 0 0", "build locked_door 2 0 1", "build wood_door 3 0 1", "open #2 1", "open #3 1", "wait 0.4");
        // Ann closes #3 herself and opens it again: the first deadline is gone, a new one starts.
        Host.PeerUpdate(Host[3], zdo => zdo.Set(ZDOVars.s_state, 0));
        // At 1.4 s after its first opening #3 is still open, so the 1 s deadline runs from the
        // reopen and has passed 1.2 s after it.
        Run("wait 0.2", "open #3 1", "wait 0.8");
        Assert.Equal(1, State(3));
        Run("wait 0.4");
        Assert.Equal(0, State(3));
        Assert.Equal(1, State(2));
        Assert.DoesNotContain("OPEN zdo=" + Host[2].m_uid, Output);
    }

    [Fact]
    public void ClosesNothingWhenTheFeatureIsOff()
    {
        Start(false, "[AutoDoors]", "Enabled = false", "DelaySeconds = 1");
        Run("join 1 Ann 0 0", "build wood_door 2 0", "build wood_door 3 0 1", "open #2 1", "open #3 1", "wait 2");
        Assert.Equal(1, State(2));
        Assert.Equal(1, State(3));
        Assert.DoesNotContain("[RHSQOL AutoDoors] OPEN", Output);
    }
}
