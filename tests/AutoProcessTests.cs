/*
 * Checks that coal and ore leave nearby chests for a smelter's fuel and queue. A server-owned
 * smelter is filled on the host itself; a client-owned one gets a job RPC, sent only to a ready
 * owner, and a chest owned by another peer is first requested through a handoff RPC whose reply
 * counts only from that peer with the same token. Sent RPCs are read back from ZRoutedRpc.Sent.
 */
using System.Collections.Generic;
using System.Linq;
using SolvaVik.Automation;
using Xunit;

public sealed class AutoProcessTests : PluginTest
{
    private int Coal(int n) => ZNetScene.instance.FindInstance(Host[n].m_uid).GetComponent<Container>().GetInventory().CountItems("$item_coal");
    private int Ore(int n) => ZNetScene.instance.FindInstance(Host[n].m_uid).GetComponent<Container>().GetInventory().CountItems("$item_copperore");
    /// <summary>
    /// The latest package sent to that peer under that name, rebuilt from its bytes so reading
    /// starts at its beginning; Last throws if none was sent.
    /// </summary>
    private static ZPackage Last(long peer, string rpc) =>
        new ZPackage(((ZPackage)ZRoutedRpc.instance.Sent.Last(r => r.Target == peer && r.Method == rpc).Parameters[0]).GetArray());

    /// <summary>The chests of the last job sent to the peer, after checking its station and settings.</summary>
    private List<ZDOID> Job(long peer, int station)
    {
        ZPackage job = Last(peer, "RHSQOL_AutomationJob_v2");
        // Values are read in written order, so the asserts also fix the layout: a leading 1, the
        // station, a float, four ints, then a count of chest ids.
        Assert.Equal(1, job.ReadInt());
        Assert.Equal(Host[station].m_uid, job.ReadZDOID());
        Assert.Equal(new object[] { 4f, 4, 4, 1, 1 }, new object[] { job.ReadFloat(), job.ReadInt(), job.ReadInt(), job.ReadInt(), job.ReadInt() });
        return Enumerable.Range(0, job.ReadInt()).Select(_ => job.ReadZDOID()).ToList();
    }

    [Fact]
    public void FeedsServerOwnedSmelterFromNearbyChestDownToTheReserve()
    {
        Start();
        Run("join 1 Ann 0 0", "build smelter 2 0", "build piece_chest_wood 4 0", "put #3 Coal 10", "put #3 CopperOre 3", "wait 2.5");
        // One pass from 10 coal and 3 ore: 4 coal become fuel and 2 ore are queued, leaving 6 and
        // 1.
        Assert.Equal((4f, 2, "CopperOre"), (Host[2].GetFloat(ZDOVars.s_fuel), Host[2].GetInt(ZDOVars.s_queued), Host[2].GetString("item1")));
        Assert.Equal((6, 1), (Coal(3), Ore(3)));
        Run("wait 10");
        // Over later passes coal falls to 1 (fuel 9 = 10 - 1) while ore stays at 1, so one of each
        // is kept.
        Assert.Equal((9f, 2), (Host[2].GetFloat(ZDOVars.s_fuel), Host[2].GetInt(ZDOVars.s_queued)));
        Assert.Equal((1, 1), (Coal(3), Ore(3)));
    }

    [Fact]
    public void OwnerKeepsReservePerChestTransferLimitPerJobAndCapacity()
    {
        Start(false, "[AutoProcess]", "LeaveAtLeastFuel = 2");
        Run("join 1 Ann 0 0", "build smelter 2 0", "build piece_chest_wood 4 0", "build piece_chest_wood 2 2",
            "put #3 Coal 3", "put #3 CopperOre 10", "put #4 Coal 10");
        Host[2].Set(ZDOVars.s_queued, 3);
        Run("wait 2.5");
        // Chest #3 gives only what lies above its reserve of 2; the rest of the 4 comes from #4.
        Assert.Equal((4f, 2, 7), (Host[2].GetFloat(ZDOVars.s_fuel), Coal(3), Coal(4)));
        // Ore is not held back by LeaveAtLeastFuel: 4 leave #3 (10 to 6) and the queue goes from 3
        // to 7.
        Assert.Equal((7, 6), (Host[2].GetInt(ZDOVars.s_queued), Ore(3)));
        // Part-burnt fuel takes a unit only while a whole one fits; the queue stops at its max.
        Host[2].Set(ZDOVars.s_fuel, 18.5f);
        Run("wait 2");
        // From 18.5, one coal makes 19.5 and #4 drops from 7 to 6; the queue takes only 3 more
        // ore, 7 to 10.
        Assert.Equal((19.5f, 6), (Host[2].GetFloat(ZDOVars.s_fuel), Coal(4)));
        Assert.Equal((10, 3), (Host[2].GetInt(ZDOVars.s_queued), Ore(3)));
    }

    [Fact]
    public void FarOpenAndBackpackChestsAreNoSource()
    {
        Start();
        Run("join 1 Ann 0 0", "build smelter 2 0", "build piece_chest_wood 8 0", "build piece_chest 2 2",
            "build piece_chest_wood 4 0", "build piece_chest_wood 2 -2");
        // #3 lies 6 m from the smelter, #4 is marked in use, and #5 and #6 carry the backpack and
        // grave flags, so each is excluded for its own reason.
        for (int n = 3; n <= 6; n++) Run("put #" + n + " Coal 5");
        Host[4].Set(ZDOVars.s_inUse, 1);
        Host[5].Set("RHSQOL_RustyBackpack", true);
        Host[6].Set("RHSQOL_RustyBackpack_Grave", true);
        Run("wait 2.5");
        Assert.Equal(0f, Host[2].GetFloat(ZDOVars.s_fuel));
        Assert.All(Enumerable.Range(3, 4), n => Assert.Equal(5, Coal(n)));
        Assert.Contains("WAIT zdo=" + Host[2].m_uid + " reason=no eligible buildable source chest within 4m.", Output);
        // Once closed, the same chest is a source.
        Host[4].Set(ZDOVars.s_inUse, 0);
        Run("wait 2");
        Assert.Equal((4f, 1), (Host[2].GetFloat(ZDOVars.s_fuel), Coal(4)));
    }

    [Fact]
    public void ClientStationGetsJobOnlyFromReadyOwnerAndHandoffRepliesMustMatch()
    {
        Start();
        // Each join adds an object first, so smelter #4 and chests #5 and #9 are Ann's, chest #6
        // is Bob's, and smelter #7 with chest #8 is Cid's.
        Run("join 1 Ann 0 0", "join 2 Bob 0 0", "join 3 Cid 0 0 old", "build smelter 2 0 1", "build piece_chest_wood 4 0 1",
            "build piece_chest_wood 2 2 2", "build smelter -2 0 3", "build piece_chest_wood -4 0 3", "build piece_chest_private 2 -2 1",
            "put #5 Coal 10", "put #6 Coal 10", "put #8 Coal 10", "put #9 Coal 10", "wait 2.5");
        // Ann's own private chest (#9) is never a source.
        Assert.Equal(new[] { Host[5].m_uid }, Job(1, 4));
        Assert.DoesNotContain(ZRoutedRpc.instance.Sent, r => r.Target == 3 && r.Method.StartsWith("RHSQOL_Automation"));
        Assert.Contains("WAIT zdo=" + Host[7].m_uid + " reason=waiting for updated QoL on the processor owner", Output);
        // The host only records jobs as sent, so every chest still holds 10.
        Assert.Equal((10, 10, 10), (Coal(5), Coal(6), Coal(8)));

        // Bob's chest is asked for; only his reply with the same token counts.
        ZPackage request = Last(2, "RHSQOL_ProcessChestHandoff_v1");
        // Bob is asked for his chest #6 on behalf of Ann's smelter #4, with a token the reply must
        // echo.
        Assert.Equal((Host[4].m_uid, Host[6].m_uid), (request.ReadZDOID(), request.ReadZDOID()));
        int token = request.ReadInt();
        void Reply(long from, int t)
        {
            var result = new ZPackage();
            result.Write(Host[6].m_uid);
            result.Write(t);
            result.Write("granted");
            ZRoutedRpc.instance.Receive(from, "RHSQOL_ProcessChestResult_v1", result);
        }
        Reply(1, token);
        Reply(2, token + 1);
        // Neither Ann's reply with the right token nor Bob's with the wrong one is logged.
        Assert.DoesNotContain("handoff=", Output);
        Reply(2, token);
        Assert.Contains("WAIT zdo=" + Host[4].m_uid + " reason=source chest " + Host[6].m_uid + " handoff=granted.", Output);

        // An owner that left gets no more jobs.
        int jobs = ZRoutedRpc.instance.Sent.Count(r => r.Target == 1 && r.Method == "RHSQOL_AutomationJob_v2");
        Run("leave 1", "wait 4");
        Assert.Equal(jobs, ZRoutedRpc.instance.Sent.Count(r => r.Target == 1 && r.Method == "RHSQOL_AutomationJob_v2"));
    }

    [Fact]
    public void ServerChestIsHandedToReadyStationOwnerUnlessOpen()
    {
        Start();
        Run("join 1 Ann 0 0", "build smelter 2 0 1", "build piece_chest_wood 4 0", "build piece_chest 2 2", "put #3 Coal 10", "put #4 Coal 10");
        long server = ZDOMan.GetSessionID();
        Host[4].Set(ZDOVars.s_inUse, 1);
        Run("wait 2.5");
        // Server chest #3 is given to Ann and force-sent to her, while open piece_chest #4 stays
        // with the server.
        Assert.Equal((1L, server), (Host[3].GetOwner(), Host[4].GetOwner()));
        Assert.Contains(new KeyValuePair<long, ZDOID>(1, Host[3].m_uid), ZDOMan.instance.ForceSent);
        Assert.Contains("WAIT zdo=" + Host[2].m_uid + " reason=source chest " + Host[3].m_uid + " handoff=granted.", Output);
        Run("wait 2");
        Assert.Equal(new[] { Host[3].m_uid }, Job(1, 2));

        // The chest owner's side refuses an open chest, then any token not newer than one answered.
        string Handle(int token)
        {
            var request = new ZPackage();
            request.Write(Host[2].m_uid);
            request.Write(Host[4].m_uid);
            request.Write(token);
            // A time 10 s past the game clock, as a DateTime tick is 100 ns.
            request.Write(ZNet.instance.GetTime().Ticks + 100000000L);
            request.Write(1L);
            request.Write(0L);
            request.Write(4f);
            request.Write(1);
            request.Write(1);
            // Runs the chest owner's side directly; its callback and both out values are
            // discarded.
            return ProcessChestHandoff.Handle(request, (peer, id) => { }, out _, out _);
        }
        Assert.Equal("chest open", Handle(100));
        Assert.Equal(server, Host[4].GetOwner());
        Host[4].Set(ZDOVars.s_inUse, 0);
        // Once closed, #4 is still refused: token 100 was already answered.
        Assert.Equal("stale token", Handle(100));
        Assert.Equal(server, Host[4].GetOwner());
    }
}
