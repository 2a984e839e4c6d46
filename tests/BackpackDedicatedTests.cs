/*
 * Drives a dedicated server through Host script commands and checks the Rusty Backpack records
 * kept in the ZDO store. The tests cover a backpack made by a wave emote and following its player,
 * tombstones on death, slot growth from boss keys, the lookup of saved backpacks, and the disabled
 * setting. Each test calls Start before Run and reads records back by their boolean marker keys
 * through the static helpers. It counts routed RPCs in ZRoutedRpc.instance.Sent, which grows
 * through a test, so a count taken before a step isolates what that step sent.
 */
using System.Linq;
using SolvaVik.Backpacks;
using SolvaVik.ServerQoL;
using UnityEngine;
using Xunit;

public sealed class BackpackDedicatedTests : PluginTest
{
    /// <summary>
    /// Scans every ZDO in the manager for the backpack marker; the result is an array so tests can
    /// count it and take single elements.
    /// </summary>
    private static ZDO[] Backpacks() => ZDOMan.instance.GetAll().Where(z => z.GetBool("RHSQOL_RustyBackpack")).ToArray();
    /// <summary>
    /// Grave tombstones carry their own marker key, so they never show up among Backpacks().
    /// </summary>
    private static ZDO[] BackpackGraves() => ZDOMan.instance.GetAll().Where(z => z.GetBool("RHSQOL_RustyBackpack_Grave")).ToArray();
    /// <summary>
    /// The stable hash is cast to uint before widening to long, so the player id stored in backpack
    /// keys is never negative.
    /// </summary>
    private static long PlayerId(string name) => (uint)name.GetStableHashCode();
    /// <summary>
    /// Skips the first from entries, so a test can count only the RPCs sent after a recorded point.
    /// </summary>
    private static int Sent(string method, int from = 0) => ZRoutedRpc.instance.Sent.Skip(from).Count(r => r.Method == method);

    private static string Items(ZDO zdo)
    {
        // An 8 by 4 grid matches the largest backpack the tests expect, which has 32 slots.
        var inventory = new Inventory("", null, 8, 4);
        inventory.Load(new ZPackage(zdo.GetByteArray(ZDOVars.s_items)));
        // Renders items in inventory order as prefab name and stack, e.g. "Wood x10, Stone x3", so
        // the whole content compares as one string.
        return string.Join(", ", inventory.GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack));
    }

    [Fact]
    public void WaveMakesAndOpensTheBackpackWhichFollowsItsPlayer()
    {
        Start();
        Run("join 1 Ann 0 0", "wait 0.1", "emote 1 wave", "wait 3", "list");
        ZDO backpack = Assert.Single(Backpacks());
        // The new backpack is the record the host indexes as 2, which later commands address as
        // "#2".
        Assert.Same(backpack, Host[2]);
        Assert.Equal("piece_chest_private".GetStableHashCode(), backpack.GetPrefab());
        Assert.Equal(PlayerId("Ann"), backpack.GetLong("RHSQOL_RustyBackpack_Player"));
        Assert.Equal(16, backpack.GetInt("RHSQOL_RustyBackpack_Slots"));
        // 16 slots at a fixed width of 8 give a height of 2.
        Assert.Equal((8, 2), (backpack.GetInt("Container.m_width"), backpack.GetInt("Container.m_height")));
        Assert.Equal(1L, backpack.GetOwner());
        // Sits 0.6 below Ann, who joined at 0,0.
        Assert.Equal(new Vector3(0f, -0.6f, 0f), backpack.GetPosition());
        // Counts open RPCs to peer 1 whose first parameter is this backpack's uid; six are sent
        // during the 3-second wait.
        Assert.Equal(6, ZRoutedRpc.instance.Sent.Count(r => r.Target == 1L && r.Method == BackpackModule.ClientOpenRpc && backpack.m_uid.Equals(r.Parameters[0])));

        int assigned = Sent(BackpackModule.ClientAssignedRpc);
        Run("move 1 1 0", "wait 5");
        // A 1 m move brings one more assignment RPC but leaves the backpack's x at 0; the 3 m move
        // below carries it along with the same -0.6 offset.
        Assert.Equal(assigned + 1, Sent(BackpackModule.ClientAssignedRpc));
        Assert.Equal(0f, backpack.GetPosition().x);
        Run("move 1 3 0", "wait 1.1");
        Assert.Equal(new Vector3(3f, -0.6f, 0f), backpack.GetPosition());
    }

    [Fact]
    public void DeathLeavesTheItemsInATombstoneBesideTheGraveAndAnEmptyBackpackGoes()
    {
        Start();
        // Items go into Ann's backpack (#3); Bob's (#4) stays empty, and both players die.
        Run("join 1 Ann 5 5", "join 2 Bob 20 0", "wait 0.1", "list", "put #3 Wood 10", "put #3 Stone 3", "die 1", "die 2", "wait 0.5");
        // There is no tomb at 0.5 s and one at 1.1 s, so the grave appears only after a delay that
        // falls between the two.
        Assert.Empty(BackpackGraves());
        Run("wait 0.6");
        ZDO tomb = Assert.Single(BackpackGraves());
        // Record 5 is the one this test treats as Ann's grave.
        ZDO grave = Host[5];
        Assert.Equal("Player_tombstone".GetStableHashCode(), tomb.GetPrefab());
        Assert.Equal("Ann - Rusty Backpack", tomb.GetString(ZDOVars.s_ownerName));
        Assert.Equal(PlayerId("Ann"), tomb.GetLong(ZDOVars.s_owner));
        Assert.Equal(grave.m_uid, tomb.GetZDOID(BackpackDeathPlacement.AnchorKey));
        // The tomb is placed 1.25 m along x from the grave and is linked to it by the anchor key.
        Assert.Equal(grave.GetPosition() + new Vector3(1.25f, 0f, 0f), tomb.GetPosition());
        Assert.Equal("Wood x10, Stone x3", Items(tomb));
        // Both old backpacks are removed; Bob's empty one leaves no tomb.
        Assert.Null(Host[3]);
        Assert.Null(Host[4]);

        // New, empty backpacks for the new characters; the wave opens Ann's new one.
        Assert.Equal(2, Backpacks().Length);
        Assert.All(Backpacks(), b => Assert.Null(b.GetByteArray(ZDOVars.s_items)));
        ZDO fresh = Backpacks().Single(b => b.GetLong("RHSQOL_RustyBackpack_Player") == PlayerId("Ann"));
        Run("emote 1 wave", "wait 0.5");
        Assert.Equal(fresh.m_uid, ZRoutedRpc.instance.Sent.Last(r => r.Method == BackpackModule.ClientOpenRpc).Parameters[0]);
    }

    [Fact]
    public void InvalidOrMissingDeathReportsKeepTheBackpack()
    {
        Start();
        Run("join 1 Ann 0 0 old", "join 2 Bob 20 0 old", "wait 0.1", "list", "put #3 Wood 2", "put #4 Stone 2");
        // Ann's report names Bob's character; Bob's names a grave 5 m from his death point.
        Report(1, Host[3], Host[2].m_uid, new Vector3(1f, 0f, 0f));
        Report(2, Host[4], Host[2].m_uid, new Vector3(25f, 0f, 0f));
        Run("die 1", "die 2", "wait 1.5");
        // Splitting on the message and subtracting one counts its occurrences, so both reports
        // were rejected.
        Assert.Equal(2, Output.Split("DEATH invalid or stale character location report").Length - 1);
        Assert.Contains("DEATH owner snapshot unavailable for Ann", Output);
        Assert.Contains("DEATH owner snapshot unavailable for Bob", Output);
        Assert.Empty(BackpackGraves());
        // With no accepted report, each item stays in its original backpack.
        Assert.Equal("Wood x2", Items(Host[3]));
        Assert.Equal("Stone x2", Items(Host[4]));
        Assert.Equal(2, Backpacks().Length);
    }

    /// <summary>
    /// Builds the death RPC payload in the order the server reads it: backpack uid, serialized
    /// items, then the character id and location written by BackpackDeathPlacement.Write. It is
    /// delivered as if it came from the peer.
    /// </summary>
    private void Report(long peer, ZDO backpack, ZDOID character, Vector3 gravePoint)
    {
        var report = new ZPackage();
        report.Write(backpack.m_uid);
        report.Write(backpack.GetByteArray(ZDOVars.s_items));
        // The death point is the peer character's real position, so only the character id or grave
        // point can make a report wrong.
        Vector3 death = ZDOMan.instance.GetZDO(Host.Peer(peer).m_characterID).GetPosition();
        BackpackDeathPlacement.Write(report, character, new BackpackDeathLocation
        {
            DeathPoint = death, GravePoint = gravePoint, GraveId = new ZDOID(peer, 999u)
        });
        ZRoutedRpc.instance.Receive(peer, BackpackModule.DeathRpc, report);
    }

    [Fact]
    public void SlotsGrowPerDefeatedBossUpTo32KeepingItems()
    {
        Start(false, "[Backpack]", "AdditionalSlotsPerDefeatedBoss = 12");
        Run("join 1 Ann 0 0", "wait 0.1", "list", "put #2 Wood 5", "key defeated_eikthyr", "wait 1.1");
        // 16 + 12 = 28 slots; 28 / 8 = 3.5, so the grid is laid out 8 wide by 4 high.
        Assert.Equal(28, Host[2].GetInt("RHSQOL_RustyBackpack_Slots"));
        Assert.Equal((8, 4), (Host[2].GetInt("Container.m_width"), Host[2].GetInt("Container.m_height")));
        Run("key defeated_gdking", "wait 1.1");
        // A second boss would give 40 slots, but the count stops at 32.
        Assert.Equal(32, Assert.Single(Backpacks()).GetInt("RHSQOL_RustyBackpack_Slots"));
        Assert.Equal("Wood x5", Items(Host[2]));
    }

    [Fact]
    public void RequestTextsResolveOrOpenTheConfiguredEmoteOnly()
    {
        Start();
        Run("join 1 Ann 0 0", "wait 0.1");
        int from = ZRoutedRpc.instance.Sent.Count;
        // Of these three requests, only "resolve" sends anything: one assignment RPC. Opening with
        // the dance emote or sending unknown text sends nothing.
        Run("request 1 resolve", "request 1 open|dance", "request 1 nonsense");
        Assert.Equal(1, ZRoutedRpc.instance.Sent.Count - from);
        Assert.Equal(1, Sent(BackpackModule.ClientAssignedRpc, from));
        Run("request 1 open|wave");
        // "open|wave" matches the configured emote and sends both an assignment and an open.
        Assert.Equal(2, Sent(BackpackModule.ClientAssignedRpc, from));
        Assert.Equal(1, Sent(BackpackModule.ClientOpenRpc, from));
    }

    [Fact]
    public void SavedBackpacksAreFoundByPlayerIdAndNeverDoubled()
    {
        Start();
        Run("build piece_chest_private 30 0", "build piece_chest_private 31 0", "put #1 Wood 3");
        // Marks both built chests as saved backpacks of Ann with 16 slots.
        foreach (ZDO saved in new[] { Host[1], Host[2] })
        {
            saved.Set("RHSQOL_RustyBackpack", true);
            saved.Set("RHSQOL_RustyBackpack_Player", PlayerId("Ann"));
            saved.Set("RHSQOL_RustyBackpack_Slots", 16);
        }
        // Only #2 is marked canonical, so joining must pick it over #1.
        Host[2].Set("RHSQOL_RustyBackpack_Canonical", true);
        Run("join 1 Ann 0 0", "wait 1.1");
        Assert.DoesNotContain("CREATED dedicated backpack", Output);
        // The other saved backpack is archived with its items kept, and no new one is created.
        Assert.True(Host[1].GetBool("RHSQOL_RustyBackpack_Archived"));
        Assert.Equal("Wood x3", Items(Host[1]));
        Assert.Equal(new Vector3(0f, -0.6f, 0f), Host[2].GetPosition());

        Run("leave 1", "wait 1", "join 1 Ann 40 0", "wait 1.1");
        // The archived one still carries the marker, so the count stays 2 after a rejoin; the
        // canonical one is reassigned and moves to Ann.
        Assert.Equal(2, Backpacks().Length);
        Assert.Equal(Host[2].m_uid, ZRoutedRpc.instance.Sent.Last(r => r.Method == BackpackModule.ClientAssignedRpc).Parameters[0]);
        Assert.Equal(new Vector3(40f, -0.6f, 0f), Host[2].GetPosition());
    }

    [Fact]
    public void DisabledBackpackDoesNothing()
    {
        Start(false, "[Backpack]", "Enabled = false");
        Run("join 1 Ann 0 0", "wait 0.1", "emote 1 wave", "request 1 open|wave", "wait 2");
        Assert.Empty(Backpacks());
        // No backpack record is made and no RPC with a backpack method name is sent.
        Assert.DoesNotContain(ZRoutedRpc.instance.Sent, r => r.Method.StartsWith("RHSQOL_Backpack"));
    }
}
