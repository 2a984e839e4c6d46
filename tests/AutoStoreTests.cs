/*
 * Checks that drops go into nearby chests already holding their item: a server-owned chest takes
 * them on the host, a client-owned one's owner is sent a store job that only its own reply with
 * the same token completes, and drops wait near a player, without a matching chest with room, or
 * when unstackable or not auto-picked-up.
 */
using System.Linq;
using Xunit;

public sealed class AutoStoreTests : PluginTest
{
    private int Held(int chest, string item) =>
        ZNetScene.instance.FindInstance(Host[chest].m_uid).GetComponent<Container>().GetInventory().CountItems(item);

    /// <summary>
    /// Delivers a StoreResult_v3 package (drop, token, "stored", count 10, chest) as if sent by
    /// that peer.
    /// </summary>
    private static void Reply(long sender, ZDOID drop, int token, ZDOID chest)
    {
        var result = new ZPackage();
        result.Write(drop);
        result.Write(token);
        result.Write("stored");
        result.Write(10);
        result.Write(chest);
        ZRoutedRpc.instance.Receive(sender, "RHSQOL_StoreResult_v3", result);
    }

    [Fact]
    public void StoresDropIntoServerChestHoldingTheItem()
    {
        Start();
        Run("build piece_chest_wood 0 0", "put #1 Coal 5", "drop Coal 10 3 0", "wait 3");
        Assert.Null(Host[2]);
        Assert.Equal(15, Held(1, "$item_coal"));
        // ZNet's ZDOMan has session 1000 and numbers objects from 1, so the chest is 1 and the
        // drop 2.
        Assert.Contains("STORED live-owner drop=" + new ZDOID(1000, 2), Output);
    }

    [Fact]
    public void PlayerNearbyHoldsDropBackForProtectionSeconds()
    {
        Start();
        Run("join 1 Ann 3 1", "build piece_chest_wood 0 0", "put #2 Coal 5", "drop Coal 10 3 0", "wait 2.8");
        Assert.NotNull(Host[3]);
        // Ann stands 1 m from the drop: it is still held at 2.8 s and stored by 4.3 s.
        Assert.Equal(5, Held(2, "$item_coal"));
        Run("wait 1.5");
        Assert.Null(Host[3]);
        Assert.Equal(15, Held(2, "$item_coal"));
    }

    [Fact]
    public void WaitsWithoutMatchingChestStoresWhatFitsAndNeverStoresUnstackablesOrNoAutoPickup()
    {
        Start();
        // #1 in range holds a sword but no coal; #2 holds coal but lies 22 m from the drop.
        Run("build piece_chest_wood 0 0", "put #1 SwordBronze 1", "build piece_chest_wood 25 0", "put #2 Coal 5",
            "drop Coal 10 3 0", "drop SwordBronze 1 3 1",
            // #5 has room for 5 more coal only.
            "build piece_chest_wood 300 300", "put #5 Coal 495", "drop Coal 10 303 300", "wait 4");
        // The coal drop keeps all 10: #1 holds no coal and #2 is too far.
        Assert.Equal(10, Host[3].GetInt(ZDOVars.s_stack));
        Assert.Equal(0, Held(1, "$item_coal"));
        Assert.Equal(5, Held(2, "$item_coal"));
        Assert.Contains("reason=no matching chest with room", Output);
        Assert.NotNull(Host[4]);
        Assert.Equal(1, Held(1, "$item_sword_bronze"));
        // #5 takes 5 of the 10 coal to reach 500, and both the drop's data and its ItemDrop show
        // the 5 left.
        Assert.Equal(500, Held(5, "$item_coal"));
        Assert.Equal(5, Host[6].GetInt(ZDOVars.s_stack));
        Assert.Equal(5, ZNetScene.instance.FindInstance(Host[6].m_uid).GetComponent<ItemDrop>().m_itemData.m_stack);

        // An item that is not picked up automatically is not stored either, though #1 holds it.
        ZNetScene.instance.GetPrefab("Stone").GetComponent<ItemDrop>().m_autoPickup = false;
        Run("put #1 Stone 1", "drop Stone 5 3 1", "wait 3");
        Assert.Equal(5, Host[7].GetInt(ZDOVars.s_stack));
        Assert.Equal(1, Held(1, "$item_stone"));
    }

    [Fact]
    public void ClientOwnedChestGetsJobAndOnlyItsLeaseReplyCounts()
    {
        Start();
        Run("join 1 Ann 10 0", "build piece_chest_wood 0 0 1", "drop Coal 10 3 0", "wait 2");
        ZDOID drop = Host[3].m_uid, chest = Host[2].m_uid;
        var (target, _, parameters) = ZRoutedRpc.instance.Sent.Single(rpc => rpc.Method == "RHSQOL_StoreJob_v3");
        // Single also requires exactly one store job, sent to Ann as the chest's owner.
        Assert.Equal(1L, target);
        var job = new ZPackage(((ZPackage)parameters[0]).GetArray());
        Assert.Equal(drop, job.ReadZDOID());
        int token = job.ReadInt();
        job.ReadLong();
        Assert.Equal(20f, job.ReadFloat());
        Assert.Equal(1, job.ReadInt());
        Assert.Equal(chest, job.ReadZDOID());

        Reply(1, drop, token + 1, chest);
        Reply(2, drop, token, chest);
        // Ann's wrong token and peer 2's right one both leave the store incomplete.
        Assert.DoesNotContain("STORED live-owner", Output);
        Reply(1, drop, token, chest);
        Assert.Contains("STORED live-owner drop=" + drop + " count=10 chest=" + chest, Output);

        // A client that is automation-ready but announced store version "2", not "3", gets no job.
        Run("join 3 Cy 310 300 old");
        ZRoutedRpc.instance.Receive(3, "RHSQOL_AutomationReady_v2", "2");
        ZRoutedRpc.instance.Receive(3, "RHSQOL_StoreReady_v3", "2");
        Run("build piece_chest_wood 300 300 3", "drop Coal 10 303 300", "wait 3");
        Assert.DoesNotContain(ZRoutedRpc.instance.Sent, rpc => rpc.Target == 3L && rpc.Method == "RHSQOL_StoreJob_v3");
        // The log counts Cy as an owner without store version 3.
        Assert.Contains("ownersWithoutAutoStoreV3=1", Output);
    }
}
