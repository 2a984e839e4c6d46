// Stand-in for the game's content and start-up, which cannot be had here: the plainest set of prefabs
// and items that holds once each name and component the plug-in looks up, and the server that starts
// with them. Shared by the start in examples/ and by the tests.
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

/// <summary>
/// Builds the server's singletons on one object, then registers each item and build piece as a
/// networked prefab. Items go into both the scene and the item database. Pieces go into the scene
/// and into the hammer's piece table. The smelter, locked door and hammer refer to item prefabs
/// made earlier in Load, so those items are created first.
/// </summary>
public static class GameServer
{
    /// <summary>Starts the server's objects: networking, scene, zones, item database, inventory window.</summary>
    public static void Start(bool dedicated)
    {
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>().m_dedicated = dedicated;
        ZNetScene scene = main.AddComponent<ZNetScene>();
        main.AddComponent<ZoneSystem>();
        ObjectDB db = main.AddComponent<ObjectDB>();
        main.AddComponent<InventoryGui>();
        GameContent.Load(scene, db);
    }
}

public static class GameContent
{
    public static void Load(ZNetScene scene, ObjectDB db)
    {
        GameObject coal = Item(scene, db, "Coal", "$item_coal", 50, ItemType.Material);
        GameObject copperOre = Item(scene, db, "CopperOre", "$item_copperore", 50, ItemType.Material);
        GameObject copper = Item(scene, db, "Copper", "$item_copper", 50, ItemType.Material);
        Item(scene, db, "Wood", "$item_wood", 50, ItemType.Material);
        Item(scene, db, "Stone", "$item_stone", 50, ItemType.Material);
        Item(scene, db, "Raspberry", "$item_raspberries", 50, ItemType.Consumable);
        Item(scene, db, "SwordBronze", "$item_sword_bronze", 1, ItemType.OneHandedWeapon);
        GameObject key = Item(scene, db, "CryptKey", "$item_cryptkey", 1, ItemType.Material);
        var table = new PieceTable();
        Item(scene, db, "Hammer", "$item_hammer", 1, ItemType.Tool).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

        Chest(scene, table, "piece_chest_wood", "$piece_chestwood", 5, 2);
        Chest(scene, table, "piece_chest", "$piece_chest", 6, 4);
        Chest(scene, table, "piece_chest_blackmetal", "$piece_chestblackmetal", 8, 4);
        Chest(scene, table, "piece_chest_grausten", "$piece_chestgrausten", 7, 3);
        Chest(scene, table, "piece_chest_barrel", "$piece_chestbarrel", 6, 2);
        GameObject privateChest = Chest(scene, table, "piece_chest_private", "$piece_chestprivate", 3, 2);
        privateChest.GetComponent<Container>().m_privacy = Container.PrivacySetting.Private;
        privateChest.AddComponent<Light>();
        BuildPiece(scene, table, "sign");
        BuildPiece(scene, table, "wood_door").AddComponent<Door>();
        BuildPiece(scene, table, "locked_door").AddComponent<Door>().m_keyItem = key.GetComponent<ItemDrop>();
        BuildPiece(scene, table, "fire_pit").AddComponent<Fireplace>();
        BuildPiece(scene, table, "eternal_brazier").AddComponent<Fireplace>().m_infiniteFuel = true;
        BuildPiece(scene, table, "oven").AddComponent<CookingStation>().m_useFuel = true;
        Smelter smelter = BuildPiece(scene, table, "smelter").AddComponent<Smelter>();
        smelter.m_fuelItem = coal.GetComponent<ItemDrop>();
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = copperOre.GetComponent<ItemDrop>(), m_to = copper.GetComponent<ItemDrop>() });

        Prefab(scene, "Player").AddComponent<Player>();
        Container grave = Prefab(scene, "Player_tombstone").AddComponent<Container>();
        grave.m_name = "Grave";
        grave.m_width = 8;
        grave.m_height = 4;
    }

    private static GameObject Prefab(ZNetScene scene, string name)
    {
        var prefab = new GameObject(name) { isPrefab = true };
        prefab.AddComponent<ZNetView>();
        scene.m_prefabs.Add(prefab);
        return prefab;
    }

    private static GameObject Item(ZNetScene scene, ObjectDB db, string name, string token, int maxStack, ItemType type)
    {
        GameObject prefab = Prefab(scene, name);
        ItemDrop.ItemData data = prefab.AddComponent<ItemDrop>().m_itemData;
        data.m_shared.m_name = token;
        data.m_shared.m_maxStackSize = maxStack;
        data.m_shared.m_itemType = type;
        data.m_dropPrefab = prefab;
        db.m_items.Add(prefab);
        return prefab;
    }

    private static GameObject BuildPiece(ZNetScene scene, PieceTable table, string name)
    {
        GameObject prefab = Prefab(scene, name);
        prefab.AddComponent<Piece>();
        prefab.AddComponent<WearNTear>();
        prefab.AddComponent<Renderer>();
        prefab.AddComponent<Collider>();
        table.m_pieces.Add(prefab);
        return prefab;
    }

    private static GameObject Chest(ZNetScene scene, PieceTable table, string name, string token, int width, int height)
    {
        GameObject prefab = BuildPiece(scene, table, name);
        Container container = prefab.AddComponent<Container>();
        container.m_name = token;
        container.m_width = width;
        container.m_height = height;
        return prefab;
    }
}
