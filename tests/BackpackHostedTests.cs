/*
 * Runs the plug-in in a hosted game, where the local player is also the server, and checks the
 * Rusty Backpack from that player's side. It checks the container InventoryGui shows after a wave,
 * a hidden shell that follows the player, a chest prefab left unchanged, and resizing and recovery
 * on later waves. Backpacks are found by the private chest prefab hash together with the marker
 * key. Shown is whatever container the inventory screen currently displays.
 */
using System.Linq;
using SolvaVik.ServerQoL;
using UnityEngine;
using Xunit;

public sealed class BackpackHostedTests : PluginTest
{
    /// <summary>
    /// ZDOs store the prefab as the stable hash of its name, so the hash is computed once here for
    /// comparison.
    /// </summary>
    private static readonly int Chest = "piece_chest_private".GetStableHashCode();

    private static ZDO[] Backpacks() =>
        ZDOMan.instance.GetAll().Where(zdo => zdo.GetPrefab() == Chest && zdo.GetBool("RHSQOL_RustyBackpack")).ToArray();

    private static Container Shown => InventoryGui.instance.m_currentContainer;

    [Fact]
    public void WaveOpensHiddenBackpackThatFollowsThePlayer()
    {
        Start(true);
        Run("emote host wave", "wait 0.2");
        ZDO zdo = Assert.Single(Backpacks());
        Assert.Equal(Player.m_localPlayer.GetPlayerID(), zdo.GetLong("RHSQOL_RustyBackpack_Player"));
        Assert.Same(ZNetScene.instance.FindInstance(zdo.m_uid).GetComponent<Container>(), Shown);
        Assert.Equal("Rusty Backpack", Shown.m_name);
        Assert.Equal((8, 2), (Shown.GetInventory().GetWidth(), Shown.GetInventory().GetHeight()));
        Assert.Contains("[InventoryGui] shows \"Rusty Backpack\" 8x2 items=0", Output);
        GameObject shell = Shown.gameObject;
        // Every renderer, collider and light in the shell, inactive children included, is
        // disabled, and so is WearNTear.
        Assert.All(shell.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
        Assert.All(shell.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
        Assert.All(shell.GetComponentsInChildren<Light>(true), l => Assert.False(l.enabled));
        Assert.False(shell.GetComponent<WearNTear>().enabled);

        // The prefab keeps its own size, name and privacy: a chest built afterwards is an ordinary one.
        int built = int.Parse(Host.Build("piece_chest_private", 3, 0, 0L).Split(' ')[0].TrimStart('#'));
        Container chest = ZNetScene.instance.FindInstance(Host[built].m_uid).GetComponent<Container>();
        // A chest built later still has its 3x2 grid, private setting and guard-stone check, so
        // backpack changes did not alter the prefab.
        Assert.Equal(("$piece_chestprivate", 3, 2, Container.PrivacySetting.Private),
            (chest.m_name, chest.GetInventory().GetWidth(), chest.GetInventory().GetHeight(), chest.m_privacy));
        Assert.True(chest.m_checkGuardStone);

        Run("move host 10 0", "wait 1");
        // The shell follows the host with its position 0.5 below the player.
        Assert.Equal(new Vector3(10f, -0.5f, 0f), shell.transform.position);
    }

    [Fact]
    public void OtherEmotesAndRemoteWavesOpenNothing()
    {
        Start(true);
        // Only a wave by the local player counts: a host dance and a remote wave make no backpack.
        Run("emote host dance", "join 1 Ann 0 0", "emote 1 wave", "wait 1");
        Assert.Null(Shown);
        Assert.Empty(Backpacks());
        Assert.DoesNotContain("shows", Output);
        Assert.DoesNotContain(ZRoutedRpc.instance.Sent, rpc => rpc.Method.StartsWith("RHSQOL_Backpack"));
    }

    [Fact]
    public void BossResizeCopiesItemsAndExistingBackpackIsFoundAgain()
    {
        Start(true);
        Run("emote host wave", "wait 0.2", "list", "put #2 Wood 10", "put #2 Coal 5", "key defeated_eikthyr", "wait 1");
        ZDO resized = Assert.Single(Backpacks());
        // After the boss key the original record (#2) is gone; a single resized backpack replaces
        // it.
        Assert.Null(Host[2]);
        Run("emote host wave", "wait 0.2");
        Assert.Same(ZNetScene.instance.FindInstance(resized.m_uid).GetComponent<Container>(), Shown);
        Inventory inventory = Shown.GetInventory();
        // The grid grows from 8x2 to 8x3, and the items keep their order.
        Assert.Equal((8, 3), (inventory.GetWidth(), inventory.GetHeight()));
        Assert.Equal(new[] { "Wood x10", "Coal x5" },
            inventory.GetAllItems().Select(item => item.m_dropPrefab.name + " x" + item.m_stack));

        // After a reload, with the shell unloaded, the saved backpack is loaded again (and, loaded at the
        // prefab's size, replaced by a full-size one with its items), never a second one beside it.
        GameObject unloaded = Shown.gameObject;
        BackpackModule.Clear();
        Object.Destroy(unloaded);
        Run("emote host wave", "wait 0.2");
        Assert.Contains("RECOVERED local-test backpack zdo=" + resized.m_uid, Output);
        ZDO kept = Assert.Single(Backpacks());
        Assert.Same(ZNetScene.instance.FindInstance(kept.m_uid), Shown.gameObject);
        // 10 wood plus 5 coal gives 15, in the full 8x3 grid.
        Assert.Equal((8, 3, 15), (Shown.GetInventory().GetWidth(), Shown.GetInventory().GetHeight(),
            Shown.GetInventory().CountItems("$item_wood") + Shown.GetInventory().CountItems("$item_coal")));
    }
}
