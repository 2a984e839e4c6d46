/*
 * On the server, places a generated sign above each known chest near connected players and keeps
 * the sign's text in step with a summary of the chest's inventory. Tick drives everything: the
 * prefab registry must build first, then every 8 seconds discovery scans the zone sector of each
 * peer and tracks matching chests, and at the configured interval each tracked chest's sign is
 * checked, recreated if gone, and rewritten only when the chest's data revision changes. All state
 * lives in the Tracked dictionary keyed by chest ZDOID. Clear destroys the generated signs and
 * resets everything so the registry rebuilds on the next Tick.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SolvaVik.ServerQoL
{
  internal static class ContainerSignsModule
  {
    /// <summary>
    /// Per container type: the prefab's Container gives the inventory size used to load a chest's
    /// items, TopHeight sets how high above the chest the sign is placed, and Name appears in log
    /// messages.
    /// </summary>
    private sealed class ContainerPrefabInfo
    {
      internal Container Prefab;
      internal float BackOffset;
      internal float TopHeight;
      internal string Name;
    }

    /// <summary>
    /// LastRevision of uint.MaxValue and a null LastText act as "never rendered" markers that force
    /// the next update to rebuild and send the text.
    /// </summary>
    private sealed class TrackedChest
    {
      internal ZDOID ChestId;
      internal ZDOID SignId;
      internal uint LastRevision;
      internal string LastText;
      internal int PrefabHash;
    }

    /// <summary>
    /// Both dictionaries are keyed the way lookups arrive: prefab stable hash (ZDO.GetPrefab()) and
    /// chest ZDOID.
    /// </summary>
    private static readonly Dictionary<int, ContainerPrefabInfo> ContainerPrefabs = new Dictionary<int, ContainerPrefabInfo>();
    private static readonly Dictionary<ZDOID, TrackedChest> Tracked = new Dictionary<ZDOID, TrackedChest>();
    /// <summary>
    /// Reused buffers, cleared before and after each pass instead of being reallocated.
    /// </summary>
    private static readonly List<ZDO> SectorObjects = new List<ZDO>();
    private static readonly HashSet<long> DiscoverySectorKeys = new HashSet<long>();
    private static readonly List<ZDOID> ScratchChestIds = new List<ZDOID>();

    private static GameObject signPrefab;
    private static int signPrefabHash;
    private static bool prefabRegistryReady;
    /// <summary>
    /// Deadlines in Time.realtimeSinceStartup seconds; zero means the next Tick runs that step at
    /// once.
    /// </summary>
    private static float nextDiscovery;
    private static float nextUpdate;
    private static float nextDiscoveryLog;

    /// <summary>
    /// GeneratedKey marks signs made here and ChestKey records which chest a sign belongs to;
    /// IsGeneratedSign demands the flag, so other players' signs are never touched.
    /// </summary>
    private static readonly int GeneratedKey = StringExtensionMethods.GetStableHashCode("RHSQOL_ContainerSign");
    private static readonly int ChestKey = StringExtensionMethods.GetStableHashCode("RHSQOL_ContainerSign_Chest");

    /// <summary>
    /// Only signs that still resolve and carry the generated flag are destroyed; DestroyZDO
    /// failures are swallowed so the reset below always completes.
    /// </summary>
    internal static void Clear()
    {
      if (ZDOMan.instance != null)
      {
        foreach (KeyValuePair<ZDOID, TrackedChest> pair in Tracked)
        {
          TrackedChest state = pair.Value;
          if (state == null || state.SignId == ZDOID.None) continue;

          ZDO sign = ZDOMan.instance.GetZDO(state.SignId);
          if (!IsGeneratedSign(sign)) continue;

          try { ZDOMan.instance.DestroyZDO(sign); } catch { }
        }
      }

      ContainerPrefabs.Clear();
      Tracked.Clear();
      SectorObjects.Clear();
      DiscoverySectorKeys.Clear();
      ScratchChestIds.Clear();
      signPrefab = null;
      signPrefabHash = 0;
      prefabRegistryReady = false;
      nextDiscovery = 0f;
      nextUpdate = 0f;
      nextDiscoveryLog = 0f;
    }

    /// <summary>
    /// Discovery runs before the update step, so a sign created this Tick gets its contents text in
    /// the same call when an update is also due.
    /// </summary>
    internal static void Tick()
    {
      Plugin plugin = Plugin.Instance;
      if (plugin == null || !Plugin.IsServer() || !plugin.ContainerSignsEnabledValue) return;
      if (!EnsurePrefabRegistry()) return;
      if (ZDOMan.instance == null || ZNet.instance == null || ZoneSystem.instance == null) return;

      float now = Time.realtimeSinceStartup;
      if (now >= nextDiscovery)
      {
        // The deadline is moved before scanning, so a slow or failing scan does not retry on every
        // frame.
        nextDiscovery = now + 8f;
        DiscoverNearbyChests(plugin, now);
      }

      if (now < nextUpdate) return;
      // With an update interval of 0, signs are checked on every Tick.
      nextUpdate = now + plugin.ContainerSignsUpdateSecondsValue;
      UpdateTrackedSigns(plugin);
    }

    /// <summary>
    /// Returns false until ZNetScene has prefabs, a sign prefab is found ("sign", then
    /// "piece_sign"), and at least one container registers; after success it short-circuits until
    /// Clear.
    /// </summary>
    private static bool EnsurePrefabRegistry()
    {
      if (prefabRegistryReady) return true;
      if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null || ZNetScene.instance.m_prefabs.Count == 0) return false;

      signPrefab = ZNetScene.instance.GetPrefab("sign");
      if (signPrefab == null) signPrefab = ZNetScene.instance.GetPrefab("piece_sign");
      if (signPrefab == null) return false;
      signPrefabHash = signPrefab.name.GetStableHashCode();
      ContainerPrefabs.Clear();

      // Arguments are back offset, top height and display name; container prefabs missing from the
      // scene are skipped silently.
      RegisterContainer("piece_chest_wood", 0.40f, 0.80f, "Wood chest");
      RegisterContainer("piece_chest", 0.50f, 1.10f, "Reinforced chest");
      RegisterContainer("piece_chest_blackmetal", 0.70f, 0.95f, "Blackmetal chest");
      RegisterContainer("piece_chest_grausten", 0.50f, 1.20f, "Grausten chest");
      RegisterContainer("piece_chest_barrel", 0.40f, 0.90f, "Barrel");

      if (ContainerPrefabs.Count == 0) return false;
      prefabRegistryReady = true;
      Plugin plugin = Plugin.Instance;
      if (plugin != null) plugin.LogContainerSignsRegistry(ContainerPrefabs.Count);
      return true;
    }

    /// <summary>
    /// The Container may sit on the root or a child object. The key is the stable hash of the
    /// prefab name, matching what ZDO.GetPrefab() returns for placed chests; a duplicate keeps the
    /// first entry.
    /// </summary>
    private static void RegisterContainer(string prefabName, float backOffset, float topHeight, string displayName)
    {
      GameObject go = ZNetScene.instance.GetPrefab(prefabName);
      if (go == null) return;
      Container container = go.GetComponent<Container>();
      if (container == null) container = go.GetComponentInChildren<Container>();
      if (container == null) return;
      int hash = go.name.GetStableHashCode();
      if (ContainerPrefabs.ContainsKey(hash)) return;
      ContainerPrefabs.Add(hash, new ContainerPrefabInfo
      {
        Prefab = container,
        BackOffset = backOffset,
        TopHeight = topHeight,
        Name = displayName
      });
    }

    /// <summary>
    /// Each distinct sector is scanned once, so several players standing in the same zone cost one
    /// lookup.
    /// </summary>
    private static void DiscoverNearbyChests(Plugin plugin, float now)
    {
      List<ZNetPeer> peers = ZNet.instance.GetPeers();
      int peerCount = peers == null ? 0 : peers.Count;
      int objects = 0;
      int candidates = 0;
      DiscoverySectorKeys.Clear();

      if (peers != null)
      {
        for (int i = 0; i < peers.Count; i++)
        {
          ZNetPeer peer = peers[i];
          if (peer == null) continue;
          Vector2s sector = ZoneSystem.GetZone(peer.m_refPos);
          long key = SectorKey(sector);
          if (!DiscoverySectorKeys.Add(key)) continue;

          SectorObjects.Clear();
          // Collects ZDOs for the sector and the area around it given by SimulationDistance(1, 0,
          // false).
          ZDOMan.instance.FindSectorObjects(sector, new SimulationDistance(1, 0, false), SectorObjects, null);
          objects += SectorObjects.Count;
          for (int j = 0; j < SectorObjects.Count; j++)
          {
            ZDO zdo = SectorObjects[j];
            if (zdo == null || !zdo.IsValid() || !ContainerPrefabs.ContainsKey(zdo.GetPrefab())) continue;
            candidates++;
            TrackChest(zdo, plugin);
          }
        }
      }

      SectorObjects.Clear();
      DiscoverySectorKeys.Clear();

      // The summary log is rate-limited to once every 10 seconds, independent of the 8-second
      // scan.
      if (now >= nextDiscoveryLog)
      {
        nextDiscoveryLog = now + 10f;
        plugin.LogContainerSignsDiscovery(peerCount, objects, candidates, Tracked.Count);
      }
    }

    /// <summary>
    /// Starts tracking on first sight and makes sure a matching sign exists; the text itself is
    /// left to UpdateTrackedSigns.
    /// </summary>
    private static void TrackChest(ZDO chest, Plugin plugin)
    {
      if (chest == null || !chest.IsValid()) return;
      TrackedChest state;
      if (!Tracked.TryGetValue(chest.m_uid, out state) || state == null)
      {
        state = new TrackedChest
        {
          ChestId = chest.m_uid,
          SignId = ZDOID.None,
          LastRevision = uint.MaxValue,
          LastText = null,
          PrefabHash = chest.GetPrefab()
        };
        Tracked[chest.m_uid] = state;
      }

      // PrefabHash is fixed when the entry is created, so this only drops entries whose type is
      // not in the registry.
      if (!ContainerPrefabs.ContainsKey(state.PrefabHash))
      {
        RemoveTracked(state);
        Tracked.Remove(chest.m_uid);
        return;
      }

      ZDO sign = state.SignId == ZDOID.None ? null : ZDOMan.instance.GetZDO(state.SignId);
      // A sign that is gone, not generated, or bound to another chest id is replaced, and the
      // markers are reset so the new sign receives text on the next update.
      if (!IsGeneratedSign(sign) || sign.GetString(ChestKey, "") != ChestIdentity(chest))
      {
        state.SignId = ZDOID.None;
        sign = CreateHeaderSign(chest, state, plugin);
        if (sign != null) state.SignId = sign.m_uid;
        state.LastRevision = uint.MaxValue;
        state.LastText = null;
      }
    }

    /// <summary>
    /// Returns null when the chest type is unregistered or the sign prefab is unknown; callers then
    /// leave SignId as None and retry later.
    /// </summary>
    private static ZDO CreateHeaderSign(ZDO chest, TrackedChest state, Plugin plugin)
    {
      ContainerPrefabInfo info;
      if (!ContainerPrefabs.TryGetValue(chest.GetPrefab(), out info) || info == null) return null;
      if (signPrefab == null || signPrefabHash == 0 || ZDOMan.instance == null) return null;

      Quaternion rotation = chest.GetRotation();
      Vector3 position = chest.GetPosition();

      // For example, a reinforced chest at height 30 with a lid clearance of 0.1 puts the sign at
      // 30 + 1.10 + 0.1 = 31.2.
      position += Vector3.up * (info.TopHeight + plugin.ContainerSignsLidClearanceValue);

      // Tilted -90 degrees about X with the chest's yaw, so the sign turns with the chest.
      Quaternion signRotation = Quaternion.Euler(-90f, rotation.eulerAngles.y, 0f);
      ZDO zdo = ZDOMan.instance.CreateNewZDO(position, signPrefabHash);
      if (zdo == null) return null;

      zdo.SetPrefab(signPrefabHash);
      zdo.SetRotation(signRotation);
      // Non-persistent, so the sign is a runtime overlay rebuilt by tracking rather than a placed
      // piece.
      zdo.Persistent = false;

      // Type and distant flag are copied from the prefab's ZNetView so the spawned sign gets the
      // same network settings as a normal sign.
      ZNetView signView = signPrefab.GetComponent<ZNetView>();
      if (signView != null)
      {
        zdo.SetType(signView.m_type);
        zdo.SetDistant(signView.m_distant);
      }

      zdo.Set(GeneratedKey, true);
      zdo.Set(ChestKey, ChestIdentity(chest));
      zdo.Set(ZDOVars.s_text, WhiteText("Empty"));
      // ZDO field overrides for the spawned sign's Piece and WearNTear components: not removable,
      // and m_supports false.
      zdo.Set("HasFields", true);
      zdo.Set("HasFieldsPiece", true);
      zdo.Set("Piece.m_canBeRemoved", false);
      zdo.Set("HasFieldsWearNTear", true);
      zdo.Set("WearNTear.m_supports", false);
      // Owned by this server session and pushed at once so clients receive it without waiting for
      // the normal sync.
      zdo.SetOwner(ZDOMan.GetSessionID());
      ZDOMan.instance.ForceSendZDO(zdo.m_uid);
      plugin.LogContainerSignsCreated(chest, zdo, info.Name);
      return zdo;
    }

    private static void UpdateTrackedSigns(Plugin plugin)
    {
      if (ZDOMan.instance == null) return;

      // Keys are snapshotted because the loop removes entries from Tracked, which would break a
      // direct foreach.
      ScratchChestIds.Clear();
      foreach (KeyValuePair<ZDOID, TrackedChest> pair in Tracked) ScratchChestIds.Add(pair.Key);

      for (int i = 0; i < ScratchChestIds.Count; i++)
      {
        ZDOID chestId = ScratchChestIds[i];
        TrackedChest state;
        if (!Tracked.TryGetValue(chestId, out state) || state == null) continue;

        ZDO chest = ZDOMan.instance.GetZDO(chestId);
        // A chest that no longer resolves or is no longer a registered type loses its sign and its
        // entry.
        if (chest == null || !chest.IsValid() || !ContainerPrefabs.ContainsKey(chest.GetPrefab()))
        {
          RemoveTracked(state);
          Tracked.Remove(chestId);
          continue;
        }

        ZDO sign = state.SignId == ZDOID.None ? null : ZDOMan.instance.GetZDO(state.SignId);
        if (!IsGeneratedSign(sign))
        {
          state.SignId = ZDOID.None;
          sign = CreateHeaderSign(chest, state, plugin);
          if (sign == null) continue;
          state.SignId = sign.m_uid;
          state.LastRevision = uint.MaxValue;
          state.LastText = null;
        }

        uint revision = chest.DataRevision;
        // An unchanged data revision with text already sent means nothing in the chest changed, so
        // the inventory is not reloaded.
        if (state.LastRevision == revision && state.LastText != null) continue;
        string text = BuildContentsText(chest, state.PrefabHash, plugin.ContainerSignsMaxEntriesValue);
        if (string.IsNullOrEmpty(text)) text = "Empty";
        text = WhiteText(text);
        // The revision is recorded even when the text comes out the same, so that chest is not
        // rebuilt again until it changes.
        state.LastRevision = revision;
        // Identical text is not resent, which saves network traffic when a change does not affect
        // the summary.
        if (string.Equals(state.LastText, text, StringComparison.Ordinal)) continue;
        state.LastText = text;
        sign.Set(ZDOVars.s_text, text);
        sign.SetOwner(ZDOMan.GetSessionID());
        ZDOMan.instance.ForceSendZDO(sign.m_uid);
      }

      ScratchChestIds.Clear();
    }

    /// <summary>
    /// Sums stack sizes per display name (case-insensitive), sorts by count descending, then by
    /// name. maxEntries is clamped to 2..6; when there are more names than that, the first
    /// maxEntries-1 are listed and the rest are summed into "Other". For example, with maxEntries 3
    /// and totals Wood 50, Stone 30, Resin 10, Flint 5, the result is "Wood 50&lt;br&gt;Stone
    /// 30&lt;br&gt;Other 15".
    /// </summary>
    private static string BuildContentsText(ZDO chest, int prefabHash, int maxEntries)
    {
      ContainerPrefabInfo info;
      if (!ContainerPrefabs.TryGetValue(prefabHash, out info) || info == null || info.Prefab == null) return "Empty";
      Inventory inventory = LoadInventory(info.Prefab, chest);
      if (inventory == null) return "Empty";

      List<ItemDrop.ItemData> all = inventory.GetAllItems();
      if (all == null || all.Count == 0) return "Empty";

      Dictionary<string, int> totals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      for (int i = 0; i < all.Count; i++)
      {
        var item = all[i];
        if (item == null || item.m_shared == null || item.m_stack <= 0) continue;
        string name = GetDisplayName(item);
        if (string.IsNullOrEmpty(name)) name = "Item";
        int current;
        totals.TryGetValue(name, out current);
        totals[name] = current + item.m_stack;
      }
      if (totals.Count == 0) return "Empty";

      List<KeyValuePair<string, int>> sorted = new List<KeyValuePair<string, int>>(totals);
      sorted.Sort(delegate(KeyValuePair<string, int> a, KeyValuePair<string, int> b)
      {
        int byCount = b.Value.CompareTo(a.Value);
        if (byCount != 0) return byCount;
        return string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase);
      });

      maxEntries = Math.Max(2, Math.Min(6, maxEntries));
      List<string> lines = new List<string>();
      if (sorted.Count <= maxEntries)
      {
        for (int i = 0; i < sorted.Count; i++) lines.Add(sorted[i].Key + " " + sorted[i].Value);
      }
      else
      {
        int straightRows = maxEntries - 1;
        int remainder = 0;
        for (int i = 0; i < sorted.Count; i++)
        {
          if (i < straightRows) lines.Add(sorted[i].Key + " " + sorted[i].Value);
          else remainder += sorted[i].Value;
        }
        lines.Add("Other " + remainder);
      }
      return string.Join("<br>", lines.ToArray());
    }

    /// <summary>
    /// Prefixes a white rich-text colour tag. UpdateTrackedSigns compares these tagged strings, so
    /// both sides of that comparison include the tag.
    /// </summary>
    private static string WhiteText(string text)
    {
      if (string.IsNullOrEmpty(text)) text = "Empty";
      return "<color=#FFFFFF>" + text;
    }
    /// <summary>
    /// Strips a leading "$item_" (6 characters) or "$", turns underscores into spaces and
    /// capitalises the first letter, so "$item_bone_fragments" becomes "Bone fragments"; empty
    /// results become "Item".
    /// </summary>
    private static string GetDisplayName(ItemDrop.ItemData item)
    {
      string name = item == null || item.m_shared == null ? "" : item.m_shared.m_name;
      if (string.IsNullOrEmpty(name)) return "Item";
      if (name.StartsWith("$item_", StringComparison.OrdinalIgnoreCase)) name = name.Substring(6);
      else if (name.StartsWith("$", StringComparison.Ordinal)) name = name.Substring(1);
      name = name.Replace('_', ' ');
      if (name.Length == 0) return "Item";
      return char.ToUpperInvariant(name[0]) + name.Substring(1);
    }

    /// <summary>
    /// Builds an empty Inventory with the prefab's size and fills it from the chest's item bytes,
    /// falling back to the string form. Any exception returns null, which BuildContentsText shows
    /// as "Empty".
    /// </summary>
    private static Inventory LoadInventory(Container prefab, ZDO zdo)
    {
      if (prefab == null || zdo == null) return null;
      Inventory inventory = new Inventory(prefab.m_name, prefab.m_bkg, prefab.m_width, prefab.m_height);
      try
      {
        byte[] bytes = zdo.GetByteArray(ZDOVars.s_items);
        if (bytes != null && bytes.Length > 0)
        {
          ZPackage package = new ZPackage();
          package.Load(bytes);
          inventory.Load(package);
          return inventory;
        }
        string legacy = zdo.GetString(ZDOVars.s_items, "");
        if (!string.IsNullOrEmpty(legacy)) inventory.Load(new ZPackage(legacy));
        return inventory;
      }
      catch { return null; }
    }

    /// <summary>
    /// Destroys the sign only if it still resolves as a generated sign.
    /// </summary>
    private static void RemoveTracked(TrackedChest state)
    {
      if (state == null || state.SignId == ZDOID.None || ZDOMan.instance == null) return;
      ZDO sign = ZDOMan.instance.GetZDO(state.SignId);
      if (!IsGeneratedSign(sign)) return;
      try { ZDOMan.instance.DestroyZDO(sign); } catch { }
    }

    private static bool IsGeneratedSign(ZDO zdo)
    {
      return zdo != null && zdo.IsValid() && zdo.GetPrefab() == signPrefabHash && zdo.GetBool(GeneratedKey, false);
    }

    /// <summary>
    /// The ZDOID string stored under ChestKey; it is empty for a null chest.
    /// </summary>
    private static string ChestIdentity(ZDO chest)
    {
      try { return chest == null ? "" : chest.m_uid.ToString(); }
      catch { return ""; }
    }

    private static long SectorKey(Vector2s sector)
    {
      // x goes in the high 32 bits and y in the low 32; the uint cast stops a negative y from
      // sign-extending over x. For example, x=1, y=-1 gives 0x1FFFFFFFF.
      return ((long)sector.x << 32) ^ (uint)sector.y;
    }
  }
}
