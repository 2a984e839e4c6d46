/*
 * Tests for the plug-in's chest signs: each test starts the host, drives it with text commands
 * (join, build, put, wait) and then reads the world's object data. Generated signs are found by
 * the sign prefab's hash plus a flag the plug-in sets. Each sign is tied to its chest by the
 * chest's id, stored on the sign as a string. The tests check the sign's placement, ownership,
 * text and ordering, and that signs are remade or removed as chests and the plug-in come and go.
 */
using System.Linq;
using SolvaVik.ServerQoL;
using UnityEngine;
using Xunit;

public sealed class ContainerSignsTests : PluginTest
{
    /// <summary>
    /// Every expected sign text begins with this colour tag.
    /// </summary>
    private const string White = "<color=#FFFFFF>";

    /// <summary>The generated signs now in the world, by the chest they label.</summary>
    private static ZDO[] Signs() => ZDOMan.instance.GetAll()
        .Where(z => z.GetPrefab() == "sign".GetStableHashCode() && z.GetBool("RHSQOL_ContainerSign".GetStableHashCode(), false)).ToArray();

    /// <summary>
    /// Returns null when no sign names the chest, and throws when two do, so a duplicate sign fails
    /// the test.
    /// </summary>
    private static ZDO SignOf(ZDO chest) => Signs().SingleOrDefault(s => s.GetString("RHSQOL_ContainerSign_Chest") == chest.m_uid.ToString());

    [Fact]
    public void LabelsANearbyChestAndFollowsItsContents()
    {
        Start();
        Run("join 1 Ann 0 0", "build piece_chest_wood 3 0", "put #2 $item_coal 10", "put #2 Wood 3");
        Host[2].SetRotation(Quaternion.Euler(0f, 90f, 0f));
        Run("wait 8.5");

        ZDO sign = SignOf(Host[2]);
        Assert.NotNull(sign);
        Assert.Equal(0.83f, sign.GetPosition().y, 3);
        Assert.Equal(3f, sign.GetPosition().x, 3);
        Assert.Equal(-90f, sign.GetRotation().eulerAngles.x, 1); // lies flat
        Assert.Equal(90f, sign.GetRotation().eulerAngles.y, 1);  // turned with the chest
        Assert.Equal(ZDOMan.GetSessionID(), sign.GetOwner());
        Assert.False(sign.Persistent);
        Assert.False(sign.GetBool("Piece.m_canBeRemoved".GetStableHashCode(), true));
        Assert.Equal(White + "Coal 10<br>Wood 3", sign.GetString(ZDOVars.s_text));

        // Wood goes from 3 to 15 and now outranks Coal 10, so lines are sorted by count, largest
        // first.
        Run("put #2 Wood 12", "wait 2");
        Assert.Equal(White + "Wood 15<br>Coal 10", sign.GetString(ZDOVars.s_text));
        Assert.Single(Signs());
    }

    [Fact]
    public void SumsTheRestShowsEmptySkipsFarChestsAndRemovesSigns()
    {
        // Chest #2 holds five kinds; the three smallest, 3 + 2 + 1, become Other 6.
        Start();
        Run("join 1 Ann 0 0", "build piece_chest_wood 3 0", "build piece_chest_barrel 6 0", "build piece_chest 500 500",
            "build piece_chest_blackmetal 8 0",
            "put #2 Coal 10", "put #2 CopperOre 4", "put #2 Wood 3", "put #2 Stone 2", "put #2 Copper 1", "wait 8.5");

        // Five kinds with MaxEntries 3: two named lines, then the rest summed.
        Assert.Equal(White + "Coal 10<br>Copperore 4<br>Other 6", SignOf(Host[2]).GetString(ZDOVars.s_text));
        Assert.Equal(White + "Empty", SignOf(Host[3]).GetString(ZDOVars.s_text));
        Assert.Null(SignOf(Host[4])); // no player near
        Assert.Equal(3, Signs().Length);

        // A removed sign is made again; a chest that is gone loses its sign.
        ZDOMan.instance.DestroyZDO(SignOf(Host[3]));
        ZDO blackmetalSign = SignOf(Host[5]);
        // The sign is read before its chest is destroyed, so it can still be checked once the wait
        // has run.
        ZDOMan.instance.DestroyZDO(Host[5]);
        Run("wait 2");
        Assert.NotNull(SignOf(Host[3]));
        Assert.False(blackmetalSign.IsValid());
        Assert.Equal(2, Signs().Length);

        // Unloading the plug-in removes every generated sign.
        UnityEngine.Object.Destroy(Plugin.Instance.gameObject);
        // No frame runs in between, so the signs go during the destroy call itself.
        Assert.Empty(Signs());
    }
}
