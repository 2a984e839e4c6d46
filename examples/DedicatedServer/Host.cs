// The start: a short host that does the mod loader's, the engine's and the game's part on the
// stand-ins of stubs/. It loads the plug-in as the loader does, runs frames at a fixed step and turns
// typed player events into what the game would do.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using SolvaVik.Backpacks;
using SolvaVik.ServerQoL;
using UnityEngine;

public sealed class Host : IDisposable
{
    /// <summary>
    /// Wait rounds a duration to whole frames of this length: a wait of 1 runs 10 frames and a wait
    /// of 0.04 runs none.
    /// </summary>
    public const float FrameSeconds = 0.1f;
    /// <summary>
    /// Index plus one is the "#n" number, so a number keeps pointing at its id after the object is
    /// destroyed.
    /// </summary>
    private readonly List<ZDOID> numbered = new List<ZDOID>();
    private readonly Dictionary<long, ZNetPeer> peers = new Dictionary<long, ZNetPeer>();
    /// <summary>
    /// Peers that joined with "old": they announce no plug-in, and Die sends no backpack report for
    /// them.
    /// </summary>
    private readonly HashSet<long> oldClients = new HashSet<long>();
    private readonly GameObject loader;
    /// <summary>
    /// How many entries of ZRoutedRpc.instance.Sent have been echoed; PrintRpcs continues from
    /// here.
    /// </summary>
    private int printedRpcs;

    public Host(bool hosted, string loaderRoot)
    {
        // Set before AddComponent below, because the BaseUnityPlugin constructor builds its config
        // path from Paths.
        Paths.BepInExRootPath = loaderRoot;
        GameServer.Start(!hosted);
        // In a hosted game the local player "host" stands at the origin and is owned by the
        // server's session.
        if (hosted)
            Player.m_localPlayer = Spawn("host", new Vector3(), ZDOMan.GetSessionID()).GetComponent<Player>();
        BepInPlugin metadata = typeof(Plugin).GetCustomAttribute<BepInPlugin>();
        var info = new PluginInfo { Metadata = metadata };
        // The plug-in is listed under its GUID as the loader would list it; its Instance is filled
        // in once the component exists.
        Chainloader.PluginInfos[metadata.GUID] = info;
        loader = new GameObject("BepInEx_Manager");
        info.Instance = loader.AddComponent<Plugin>();
        // One frame runs before the first command is read.
        Wait(FrameSeconds);
    }

    /// <summary>
    /// Numbers start at 1; a number not yet handed out throws KeyNotFoundException, which Execute
    /// reports. A destroyed object yields whatever GetZDO returns for its id, which Show treats as
    /// gone when null.
    /// </summary>
    public ZDO this[int number] => number >= 1 && number <= numbered.Count ? ZDOMan.instance.GetZDO(numbered[number - 1])
        : throw new KeyNotFoundException("no object #" + number + " has been listed");
    public ZNetPeer Peer(long id) => peers[id];

    public void Dispose()
    {
        UnityEngine.Object.Destroy(loader);
        FrameRunner.DestroyAll();
        Chainloader.PluginInfos.Clear();
    }

    /// <summary>Runs one command line; a line it cannot read prints why and is skipped.</summary>
    public void Execute(string line)
    {
        // Empty entries are dropped, so runs of spaces do not matter, and a blank line returns
        // before any RPC echo.
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return;
        try
        {
            // Arguments are read by position: "join 5 ann 1" lacks a[4] and throws
            // IndexOutOfRangeException, and "wait x" throws FormatException; both are reported
            // below and the line is skipped.
            switch (a[0])
            {
                // Only a sixth word of exactly "old" marks a client without the plug-in.
                case "join": Join(long.Parse(a[1]), a[2], Float(a[3]), Float(a[4]), a.Length > 5 && a[5] == "old"); break;
                case "leave": ZNet.instance.RemovePeer(peers[long.Parse(a[1])]); break;
                case "move": Move(a[1], Float(a[2]), Float(a[3])); break;
                // Without a fifth word the owner is 0, which Build takes to mean the server keeps
                // the piece.
                case "build": Console.WriteLine(Build(a[1], Float(a[2]), Float(a[3]), a.Length > 4 ? long.Parse(a[4]) : 0L)); break;
                case "put": Put(Number(a[1]), a[2], int.Parse(a[3])); break;
                case "drop": Console.WriteLine(Drop(a[1], int.Parse(a[2]), Float(a[3]), Float(a[4]))); break;
                case "open": Open(Number(a[1]), long.Parse(a[2])); break;
                // The fuel value arrives as the owner's update, through Deserialize, not as a
                // local write.
                case "fuel": PeerUpdate(this[Number(a[1])], zdo => zdo.Set(ZDOVars.s_fuel, Float(a[2]))); break;
                case "emote": Emote(a[1], a[2]); break;
                case "request": ZRoutedRpc.instance.Receive(long.Parse(a[1]), BackpackModule.RequestRpc, a[2]); break;
                case "die": Die(long.Parse(a[1])); break;
                case "key": ZoneSystem.instance.SetGlobalKey(a[1]); break;
                // Words from the ninth on are joined back with single spaces into the display
                // name: "craft 7 upgrade SwordIron 1 1 2 forge Iron Sword" gives "Iron Sword".
                case "craft": Craft(long.Parse(a[1]), a[2], a[3], int.Parse(a[4]), int.Parse(a[5]), int.Parse(a[6]), a[7], string.Join(" ", a.Skip(8))); break;
                case "wait": Wait(Float(a[1])); break;
                case "show": Show(Number(a[1])); break;
                case "list": List(); break;
                default: Console.WriteLine("unknown command: " + a[0]); break;
            }
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException || ex is KeyNotFoundException ||
                                   ex is ArgumentException || ex is NullReferenceException)
        {
            Console.WriteLine("cannot read \"" + line + "\": " + ex.Message);
        }
        // This also runs after a caught error, so RPCs sent before the failure are still echoed.
        PrintRpcs();
    }

    public void Wait(float seconds)
    {
        for (int i = (int)Math.Round(seconds / FrameSeconds); i > 0; i--)
        {
            FrameRunner.RunFrame(FrameSeconds);
            // Echoing after each frame keeps the RPC output in order with the frames that caused
            // it.
            PrintRpcs();
        }
    }

    /// <summary>A player connects with a character; an updated client announces the plug-in.</summary>
    public void Join(long id, string name, float x, float z, bool old)
    {
        // m_playerID is the name's stable hash cast to uint, the same number Spawn stores as
        // s_playerID, so the two match.
        var peer = new ZNetPeer(new PeerSocket("client" + id + ".localhost"), id, name)
        {
            m_playerID = (uint)name.GetStableHashCode(),
            m_refPos = new Vector3(x, 0f, z)
        };
        // The character stands at the peer's reference position and is owned by the peer id.
        peer.m_characterID = Spawn(name, peer.m_refPos, id).GetComponent<ZNetView>().GetZDO().m_uid;
        peers[id] = peer;
        ZNet.instance.AddPeer(peer);
        // A later join with the other flag updates the set, so the newest join decides.
        if (old) oldClients.Add(id);
        else
        {
            oldClients.Remove(id);
            // Each ready RPC carries the number in its name as its argument.
            ZRoutedRpc.instance.Receive(id, "RHSQOL_AutomationReady_v2", "2");
            ZRoutedRpc.instance.Receive(id, "RHSQOL_StoreReady_v3", "3");
            ZRoutedRpc.instance.Receive(id, "RHSQOL_ProcessChestReady_v1", "1");
        }
        Console.WriteLine("peer " + id + " (" + name + ") joined, character " + Name(peer.m_characterID));
        // One frame, in which the server first sees the new character.
        Wait(FrameSeconds);
    }

    private GameObject Spawn(string name, Vector3 position, long owner)
    {
        ZDO character = ZDOMan.instance.CreateNewZDO(position, "Player".GetStableHashCode());
        character.SetOwner(owner);
        // The cast through uint keeps the value non-negative: a hash of -1 is stored as
        // 4294967295.
        character.Set(ZDOVars.s_playerID, (long)(uint)name.GetStableHashCode());
        return ZNetScene.instance.CreateObject(character);
    }

    private void Move(string who, float x, float z)
    {
        var position = new Vector3(x, 0f, z);
        // Any other name must be a joined peer id; a non-number throws FormatException and an
        // unknown id throws KeyNotFoundException.
        if (who == "host")
        {
            Player.m_localPlayer.transform.position = position;
            return;
        }
        ZNetPeer peer = peers[long.Parse(who)];
        peer.m_refPos = position;
        // The character belongs to the peer, so its new position comes in as the owner's update.
        PeerUpdate(ZDOMan.instance.GetZDO(peer.m_characterID), zdo => zdo.SetPosition(position));
    }

    /// <summary>A piece owned by that player (else by the server), loaded on the server.</summary>
    public string Build(string prefab, float x, float z, long owner)
    {
        // An unknown prefab is refused before any ZDO is created.
        if (ZNetScene.instance.GetPrefab(prefab) == null) throw new ArgumentException("no prefab " + prefab);
        ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, z), prefab.GetStableHashCode());
        if (owner != 0L)
        {
            zdo.SetOwner(owner);
            // The owner must be a joined peer; its player id is recorded as the creator.
            zdo.Set(ZDOVars.s_creator, peers[owner].m_playerID);
        }
        ZNetScene.instance.CreateObject(zdo);
        // The object gets its "#n" here, and later commands use that number.
        return Name(zdo.m_uid) + " " + prefab;
    }

    private void Put(int number, string item, int count)
    {
        // Matches the prefab name or the shared item name; when nothing matches, prefab is null
        // and the next line throws NullReferenceException, which Execute reports.
        GameObject prefab = ObjectDB.instance.m_items.Find(p => p.name == item || p.GetComponent<ItemDrop>().m_itemData.m_shared.m_name == item);
        // Cloned so that setting the stack leaves the prefab's item data unchanged.
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_stack = count;
        ZDO zdo = this[number];
        GameObject loaded = ZNetScene.instance.FindInstance(zdo.m_uid);
        bool added;
        if (loaded != null) added = loaded.GetComponent<Container>().GetInventory().AddItem(data);
        else
        {
            // Not loaded here: the owner changes the saved items.
            Container shape = ZNetScene.instance.GetPrefab(zdo.GetPrefab()).GetComponent<Container>();
            // The size stored on the ZDO wins, and the prefab's container size is the fallback.
            var inventory = new Inventory("", null, zdo.GetInt("Container.m_width", shape.m_width), zdo.GetInt("Container.m_height", shape.m_height));
            byte[] saved = zdo.GetByteArray(ZDOVars.s_items);
            // With no saved items the inventory starts empty.
            if (saved != null) inventory.Load(new ZPackage(saved));
            added = inventory.AddItem(data);
            var pkg = new ZPackage();
            inventory.Save(pkg);
            zdo.Set(ZDOVars.s_items, pkg.GetArray());
        }
        Console.WriteLine(added ? "put " + count + " " + prefab.name + " into #" + number : "no room in #" + number);
    }

    /// <summary>An item on the ground, loaded on the server.</summary>
    public string Drop(string item, int count, float x, float z)
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, z), item.GetStableHashCode());
        zdo.Set(ZDOVars.s_stack, count);
        if (ZNetScene.instance.CreateObject(zdo) == null) throw new ArgumentException("no item " + item);
        return Name(zdo.m_uid) + " " + item + " x" + count;
    }

    /// <summary>A door the server owns is used through its RPC; another owner's change reaches the server.</summary>
    private void Open(int number, long peer)
    {
        ZDO zdo = this[number];
        GameObject loaded = ZNetScene.instance.FindInstance(zdo.m_uid);
        // A chest a player opens is marked in use.
        if (ZNetScene.instance.GetPrefab(zdo.GetPrefab()).GetComponent<Container>() != null) PeerUpdate(zdo, chest => chest.Set(ZDOVars.s_inUse, 1));
        else if (zdo.GetOwner() == ZDOMan.GetSessionID() && loaded != null) loaded.GetComponent<Door>().RPC_UseDoor(peer, true);
        else PeerUpdate(zdo, door => door.Set(ZDOVars.s_state, 1));
    }

    private void Emote(string who, string emote)
    {
        if (who == "host")
        {
            Player.m_localPlayer.StartEmote(emote);
            return;
        }
        PeerUpdate(Character(long.Parse(who)), zdo =>
        {
            zdo.Set(ZDOVars.s_emote, emote);
            // The counter goes up by one each time, 0 to 1 to 2, so repeating the same emote still
            // changes the object.
            zdo.Set(ZDOVars.s_emoteID, zdo.GetInt(ZDOVars.s_emoteID) + 1);
        });
    }

    /// <summary>
    /// The character dies: its grave beside it, its death reaching the server, the updated client's
    /// report of its backpack next to that grave, then the player's new character.
    /// </summary>
    private void Die(long id)
    {
        ZNetPeer peer = peers[id];
        ZDO character = Character(id);
        Vector3 position = character.GetPosition();
        // The grave stands one unit along +x from the character.
        ZDO grave = ZDOMan.instance.CreateNewZDO(position + Vector3.right, "Player_tombstone".GetStableHashCode());
        grave.SetOwner(id);
        grave.Set(ZDOVars.s_owner, peer.m_playerID);
        grave.Set(ZDOVars.s_ownerName, peer.m_playerName);
        // The dead flag arrives as the owner's update, and then the loaded character runs its
        // death RPC.
        PeerUpdate(character, zdo => zdo.Set(ZDOVars.s_dead, true));
        ZNetScene.instance.FindInstance(character.m_uid).GetComponent<Player>().RPC_OnDeath(id);
        // The backpack is taken from the last RPC sent to this peer whose only parameter is a
        // ZDOID; if there is none, LastOrDefault yields default(ZDOID).
        ZDOID backpack = ZRoutedRpc.instance.Sent.Where(rpc => rpc.Target == id && rpc.Parameters.Length == 1 && rpc.Parameters[0] is ZDOID)
            .Select(rpc => (ZDOID)rpc.Parameters[0]).LastOrDefault();
        if (!oldClients.Contains(id) && !backpack.IsNone())
        {
            // Report layout: backpack id, saved inventory bytes, then BackpackDeathPlacement's
            // data for the dead character and its grave.
            var report = new ZPackage();
            report.Write(backpack);
            // The client saves the backpack's inventory as it holds it.
            var items = new Inventory("", null, 0, 0);
            // A backpack whose ZDO is gone is reported with an empty inventory.
            byte[] saved = ZDOMan.instance.GetZDO(backpack)?.GetByteArray(ZDOVars.s_items);
            if (saved != null) items.Load(new ZPackage(saved));
            var held = new ZPackage();
            items.Save(held);
            report.Write(held.GetArray());
            BackpackDeathPlacement.Write(report, character.m_uid, new BackpackDeathLocation
            {
                DeathPoint = position,
                GraveId = grave.m_uid,
                GravePoint = grave.GetPosition()
            });
            ZRoutedRpc.instance.Receive(id, BackpackModule.DeathRpc, report);
        }
        // The old character is destroyed only after the report, which uses its id and position;
        // the new one appears at the same spot.
        ZDOMan.instance.DestroyZDO(character);
        peer.m_characterID = Spawn(peer.m_playerName, position, id).GetComponent<ZNetView>().GetZDO().m_uid;
        Console.WriteLine(peer.m_playerName + " died; grave " + Name(grave.m_uid) + ", new character " + Name(peer.m_characterID));
    }

    private void Craft(long id, string action, string key, int amount, int oldLevel, int newLevel, string station, string display)
    {
        // The leading 1 comes first; the display name is written before amount and the levels,
        // although it is last on the command line.
        var report = new ZPackage();
        report.Write(1);
        report.Write(action);
        report.Write(key);
        report.Write(display);
        report.Write(amount);
        report.Write(oldLevel);
        report.Write(newLevel);
        report.Write(station);
        ZRoutedRpc.instance.Receive(id, "RHSQOL_CraftAudit_v1", report);
    }

    /// <summary>The owner's change to an object, carried to the server as the object's new state.</summary>
    public static void PeerUpdate(ZDO zdo, Action<ZDO> change)
    {
        // Applying the change to a copy and deserializing that copy into the original makes the
        // change pass through ZDO.Deserialize, so patches on it, such as EternalFires' postfix,
        // see it as an incoming update.
        ZDO copy = zdo.Copy();
        change(copy);
        var pkg = new ZPackage();
        copy.Serialize(pkg);
        // Rewound so that Deserialize reads from the start.
        pkg.SetPos(0);
        zdo.Deserialize(pkg);
    }

    /// <summary>
    /// Follows the peer's current character, which Die replaces.
    /// </summary>
    private ZDO Character(long id) => ZDOMan.instance.GetZDO(peers[id].m_characterID);

    private void Show(int number)
    {
        ZDO zdo = this[number];
        if (zdo == null)
        {
            Console.WriteLine("#" + number + " is gone");
            return;
        }
        // Pitch is the rotation's Euler x angle.
        Console.WriteLine("#" + number + " " + PrefabName(zdo) + " at " + zdo.GetPosition() + " pitch " +
                          zdo.GetRotation().eulerAngles.x + " owner " + Owner(zdo.GetOwner()));
        foreach (KeyValuePair<int, object> value in zdo.GetValues())
            Console.WriteLine("  " + StringExtensionMethods.NameOfHash(value.Key) + " = " + Format(value.Key, value.Value));
    }

    private static string Format(int key, object value)
    {
        // Saved inventories print as a list such as "Wood x5, Stone x2".
        if (key == ZDOVars.s_items && value is byte[] bytes)
        {
            var inventory = new Inventory("", null, 0, 0);
            inventory.Load(new ZPackage(bytes));
            return string.Join(", ", inventory.GetAllItems().Select(item => item.m_dropPrefab.name + " x" + item.m_stack));
        }
        // Uses invariant culture and up to three decimals: 1.5 prints "1.5", 2 prints "2", 0.12345
        // prints "0.123".
        if (value is float f) return f.ToString("0.###", CultureInfo.InvariantCulture);
        return value is byte[] other ? other.Length + " bytes" : value.ToString();
    }

    private void List()
    {
        // Sorted by ID for a steady order; because Name is called on each object, listing also
        // numbers objects not yet numbered.
        foreach (ZDO zdo in ZDOMan.instance.GetAll().OrderBy(zdo => zdo.m_uid.ID).ToList())
            Console.WriteLine(Name(zdo.m_uid) + " " + PrefabName(zdo) + " at " + zdo.GetPosition());
    }

    private void PrintRpcs()
    {
        for (; printedRpcs < ZRoutedRpc.instance.Sent.Count; printedRpcs++)
        {
            (long target, string method, object[] parameters) = ZRoutedRpc.instance.Sent[printedRpcs];
            Console.WriteLine("RPC to " + Owner(target) + ": " + method + " " +
                              string.Join(" ", parameters.Select(p => p is ZPackage pkg ? "<" + pkg.Size() + " bytes>" : Convert.ToString(p, CultureInfo.InvariantCulture))));
        }
    }

    private string Name(ZDOID id)
    {
        // First sight of an id appends it, so numbers grow from 1 in order of first printing.
        int index = numbered.IndexOf(id);
        if (index < 0)
        {
            numbered.Add(id);
            index = numbered.Count - 1;
        }
        return "#" + (index + 1);
    }

    /// <summary>
    /// Accepts both "#3" and "3".
    /// </summary>
    private static int Number(string text) => int.Parse(text.TrimStart('#'));
    private static float Float(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    private static string Owner(long owner) => owner == ZDOMan.GetSessionID() ? "server" : "peer " + owner;
    /// <summary>
    /// A hash without a registered prefab prints as the raw number.
    /// </summary>
    private static string PrefabName(ZDO zdo) => ZNetScene.instance.GetPrefab(zdo.GetPrefab()) is GameObject prefab && prefab != null ? prefab.name : "prefab " + zdo.GetPrefab();
}
