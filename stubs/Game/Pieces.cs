// Stand-in for the game's items, storage, build pieces, stations, doors, players and inventory window
// (global namespace), which cannot be had here. Each keeps the fields the plug-in reads, and the game
// methods the plug-in patches are called where the game calls them: ItemDrop.Awake and Start as an
// item loads, Door.UpdateState, Fireplace.UpdateFireplace and CookingStation.UpdateCooking each frame,
// Door.RPC_UseDoor when a player uses a door this machine owns, Player.StartEmote and Player.RPC_OnDeath.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    // An item on the ground takes its stack from its data; a new one is stamped with its spawn time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_itemData = m_itemData.Clone();
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        ZDO zdo = view.GetZDO();
        if (zdo.GetLong(ZDOVars.s_spawnTime) == 0L) zdo.Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
        LoadFromZDO(m_itemData, zdo, -1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    /// <summary>Reads the item's saved state (its stack) into the item.</summary>
    public static void LoadFromZDO(ItemData itemData, ZDO zdo, int index) =>
        itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, itemData.m_stack);

    public sealed class ItemData
    {
        public enum ItemType { Material, Consumable, OneHandedWeapon, Tool }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;

        /// <summary>A copy with its own stack; the shared data stays shared.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public sealed class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public ItemType m_itemType;
            public PieceTable m_buildPieces;
        }
    }
}

/// <summary>A grid of w x h slots, each holding one stack; saved as (prefab name, stack) pairs.</summary>
public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    private readonly int width;
    private readonly int height;
    internal Action m_onChanged;

    public Inventory(string name, Sprite bkg, int width, int height)
    {
        this.width = width;
        this.height = height;
    }

    public int GetWidth() => width;
    public int GetHeight() => height;
    public int NrOfItems() => items.Count;
    public List<ItemDrop.ItemData> GetAllItems() => items;

    public int CountItems(string itemName)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in items)
            if (item.m_shared.m_name == itemName) count += item.m_stack;
        return count;
    }

    /// <summary>Adds the whole stack onto stacks of the same item, then into free slots; false and no change when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = (width * height - items.Count) * max;
        foreach (ItemDrop.ItemData held in items)
            if (held.m_shared.m_name == item.m_shared.m_name) room += Math.Max(0, max - held.m_stack);
        if (room < item.m_stack) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData held in items)
        {
            if (left == 0 || held.m_shared.m_name != item.m_shared.m_name || held.m_stack >= max) continue;
            int moved = Math.Min(left, max - held.m_stack);
            held.m_stack += moved;
            left -= moved;
        }
        while (left > 0)
        {
            ItemDrop.ItemData stack = item.Clone();
            stack.m_stack = Math.Min(left, max);
            left -= stack.m_stack;
            items.Add(stack);
        }
        m_onChanged?.Invoke();
        return true;
    }

    public void RemoveItem(string itemName, int amount)
    {
        for (int i = items.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData held = items[i];
            if (held.m_shared.m_name != itemName) continue;
            int taken = Math.Min(amount, held.m_stack);
            held.m_stack -= taken;
            amount -= taken;
            if (held.m_stack <= 0) items.RemoveAt(i);
        }
        m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(items.Count);
        foreach (ItemDrop.ItemData item in items)
        {
            pkg.Write(item.m_dropPrefab == null ? "" : item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
        }
    }

    /// <summary>Replaces the contents with the saved ones; items the item database lacks are skipped.</summary>
    public void Load(ZPackage pkg)
    {
        items.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            items.Add(item);
        }
    }
}

public sealed class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Chest";
    public Sprite m_bkg;
    public int m_width = 4;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    public bool m_autoDestroyEmpty;
    public GameObject m_wagon;
    private Inventory m_inventory;
    private ZNetView m_nview;

    // The inventory takes this container's size when it wakes, loads what its data holds and saves
    // itself into that data on every change.
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        byte[] saved = m_nview == null || !m_nview.IsValid() ? null : m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        if (saved != null) m_inventory.Load(new ZPackage(saved));
        m_inventory.m_onChanged = Save;
    }

    public Inventory GetInventory() => m_inventory;

    public void SetInUse(bool inUse)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }
}

public sealed class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public sealed class Piece : MonoBehaviour { }
public sealed class WearNTear : MonoBehaviour { }

public sealed class Smelter : MonoBehaviour
{
    public string m_name = "Smelter";
    public int m_maxFuel = 20;
    public int m_maxOre = 10;
    public ItemDrop m_fuelItem;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public sealed class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

public sealed class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f;
    public bool m_infiniteFuel;

    private void Update() => UpdateFireplace();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFireplace()
    {
    }
}

public sealed class CookingStation : MonoBehaviour
{
    public int m_maxFuel = 10;
    public bool m_useFuel;

    private void Update() => UpdateCooking();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCooking()
    {
    }
}

public sealed class Door : MonoBehaviour
{
    public bool m_canNotBeClosed;
    public ItemDrop m_keyItem;

    private void Update() => UpdateState();

    /// <summary>A player uses the door: the owner opens a closed door (1 forward, -1 back) and closes an open one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_UseDoor(long uid, bool forward)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || view.GetZDO().GetOwner() != ZDOMan.GetSessionID()) return;
        ZDO zdo = view.GetZDO();
        zdo.Set(ZDOVars.s_state, zdo.GetInt(ZDOVars.s_state) != 0 ? 0 : (forward ? 1 : -1));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateState()
    {
    }
}

public sealed class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public long GetPlayerID()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view == null || !view.IsValid() ? 0L : view.GetZDO().GetLong(ZDOVars.s_playerID);
    }

    /// <summary>The character starts an emote: its data names the emote and counts one more.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartEmote(string emote)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        view.GetZDO().Set(ZDOVars.s_emote, emote);
        view.GetZDO().Set(ZDOVars.s_emoteID, view.GetZDO().GetInt(ZDOVars.s_emoteID) + 1);
    }

    /// <summary>The death of this character reaching this machine.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OnDeath(long sender)
    {
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

/// <summary>The inventory window; it prints what it shows.</summary>
public sealed class InventoryGui : MonoBehaviour
{
    public Container m_currentContainer;

    public static InventoryGui instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Show(Container container, int activeGroup)
    {
        m_currentContainer = container;
        Inventory inventory = container.GetInventory();
        Console.WriteLine("[InventoryGui] shows \"" + container.m_name + "\" " + inventory.GetWidth() + "x" +
                          inventory.GetHeight() + " items=" + inventory.NrOfItems());
    }
}
