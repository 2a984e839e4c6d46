using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public sealed class EternalFiresTests : PluginTest
{
    private float Fuel(int n) => Host[n].GetFloat(ZDOVars.s_fuel);

    [Fact]
    public void RefillsAFireAfterItsOwnersUpdateAndLogsItOnce()
    {
        Start();
        Run("join 1 Ann 0 0", "build fire_pit 2 0 1", "fuel #2 1");
        // Checked before any frame runs: the owner's update alone brings the refill.
        Assert.Equal(10f, Fuel(2));
        Assert.Contains(new KeyValuePair<long, ZDOID>(0L, Host[2].m_uid), ZDOMan.instance.ForceSent);
        Run("fuel #2 2", "wait 0.2");
        Assert.Equal(10f, Fuel(2));
        Assert.Single(Regex.Matches(Output, "REFILLED zdo=" + Host[2].m_uid));
    }

    [Fact]
    public void RefillsOvensAndLoadedFiresButNotInfiniteOrFullOnes()
    {
        Start();
        // A prefab with both a fire (max 30) and an oven (max 20) takes the larger max.
        GameObject both = ZNetScene.instance.GetPrefab("sign");
        both.AddComponent<Fireplace>().m_maxFuel = 30f;
        CookingStation station = both.AddComponent<CookingStation>();
        station.m_useFuel = true;
        station.m_maxFuel = 20;
        Run("join 1 Ann 0 0", "build oven 2 0 1", "build eternal_brazier 3 0 1", "build sign 4 0 1", "build fire_pit 5 0 1",
            "fuel #2 1", "fuel #3 1", "fuel #4 1", "fuel #5 9.9995");
        Assert.Equal(10f, Fuel(2));
        Assert.Equal(1f, Fuel(3));
        Assert.Equal(30f, Fuel(4));
        Assert.Equal(9.9995f, Fuel(5));

        // A change made here (no update from the owner) is refilled by the loaded fire and oven themselves.
        Host[2].Set(ZDOVars.s_fuel, 4f);
        Host[5].Set(ZDOVars.s_fuel, 4f);
        Run("wait 0.2");
        Assert.Equal(10f, Fuel(2));
        Assert.Equal(10f, Fuel(5));
        Assert.Equal(1f, Fuel(3));
        Assert.DoesNotContain("REFILLED zdo=" + Host[3].m_uid, Output);
    }

    [Fact]
    public void RefillsNothingWhenTheFeatureIsOff()
    {
        Start(false, "[EternalFires]", "Enabled = false");
        Run("join 1 Ann 0 0", "build fire_pit 2 0 1", "build oven 3 0 1", "fuel #2 1", "fuel #3 1", "wait 0.2");
        Assert.Equal(1f, Fuel(2));
        Assert.Equal(1f, Fuel(3));
        Assert.DoesNotContain("REFILLED", Output);
    }
}
