/*
 * Moves recently spawned ground item drops into nearby buildable chests on the server by handing
 * each transfer to a connected client that owns a chest. Harmony postfixes and a periodic sector
 * scan around peers feed drop ZDO ids into a shared list, which Tick walks round-robin under a
 * per-tick budget. For each drop it checks eligibility and player protection, picks a chest owner
 * and candidate chests, then sends a request carrying a token and a deadline. OnResult accepts
 * only replies whose token and sender match that request, then backs the drop off. The prefab
 * lookup maps are built lazily and must be ready before any drop is registered or processed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.ServerQoL
{
    internal static class AutoStoreModule
    {
        /// <summary>
        /// Per-drop scheduling state. RegisteredAt and EarliestAttempt are realtime seconds; the
        /// Pending fields describe the last request sent to a chest owner, with PendingDeadline in
        /// network-time ticks.
        /// </summary>
        private sealed class DropEntry
        {
            internal ZDOID Id;
            internal float RegisteredAt;
            internal float EarliestAttempt;
            /// <summary>
            /// Rotates between eligible chest owners on successive attempts; FindTargetDirect reads
            /// it modulo the current owner count, so a shrinking owner list cannot index out of
            /// range.
            /// </summary>
            internal int OwnerCursor;
            internal int PendingToken;
            internal long PendingOwner;
            /// <summary>
            /// Zero until a request is dispatched, and set back to zero when dispatch fails.
            /// </summary>
            internal long PendingDeadline;
        }

        /// <summary>
        /// One sector's buildable-chest ids, reused for about two seconds so that many drops in the
        /// same sector share one scan.
        /// </summary>
        private sealed class ChestSectorCacheEntry
        {
            internal float ExpiresAt;
            internal readonly List<ZDOID> ChestIds = new List<ZDOID>();
        }

        /// <summary>
        /// Registered drops in insertion order; `cursor` indexes into this list for round-robin
        /// processing across ticks.
        /// </summary>
        private static readonly List<DropEntry> Drops = new List<DropEntry>();
        /// <summary>
        /// Both maps are keyed by the stable hash of a prefab name, the value compared against
        /// ZDO.GetPrefab() throughout this class.
        /// </summary>
        private static readonly Dictionary<int, ItemDrop> ItemPrefabs = new Dictionary<int, ItemDrop>();
        private static readonly Dictionary<int, Container> BuildableContainerPrefabs = new Dictionary<int, Container>();
        /// <summary>
        /// Scratch list shared by DiscoverNearbyDrops and GetCachedChestIds; each clears it before
        /// and after use, so neither sees leftovers from the other.
        /// </summary>
        private static readonly List<ZDO> SectorObjects = new List<ZDO>();
        /// <summary>
        /// Last realtime second a wait message was logged per item key, used for 20-second
        /// throttling.
        /// </summary>
        private static readonly Dictionary<string, float> LastWaitLogByItem = new Dictionary<string, float>();
        private static readonly Dictionary<long, ChestSectorCacheEntry> ChestSectorCache = new Dictionary<long, ChestSectorCacheEntry>();
        /// <summary>
        /// Sectors already scanned during the current discovery pass, so peers standing in the same
        /// sector cause only one scan.
        /// </summary>
        private static readonly HashSet<long> DiscoverySectorKeys = new HashSet<long>();

        /// <summary>
        /// Next realtime second at which Tick may process drops, spaced 0.5 seconds apart;
        /// nextDiscovery and nextPrune use 8 and 10 seconds.
        /// </summary>
        private static float nextTick;
        private static float nextDiscovery;
        private static float nextDiscoveryLog;
        private static float nextPrune;
        private static int cursor;
        private static bool prefabMapsReady;
        private static bool registryLogged;
        /// <summary>
        /// Last issued request token. It wraps before overflow, so issued tokens stay in
        /// 1..int.MaxValue.
        /// </summary>
        private static int nextToken;

        /// <summary>
        /// Resets all shared state, including prefabMapsReady and registryLogged, so the next use
        /// rebuilds the prefab maps and logs the registry again.
        /// </summary>
        internal static void Clear()
        {
            Drops.Clear();
            ItemPrefabs.Clear();
            BuildableContainerPrefabs.Clear();
            SectorObjects.Clear();
            LastWaitLogByItem.Clear();
            ChestSectorCache.Clear();
            DiscoverySectorKeys.Clear();
            nextTick = 0f;
            nextDiscovery = 0f;
            nextDiscoveryLog = 0f;
            nextPrune = 0f;
            cursor = 0;
            prefabMapsReady = false;
            registryLogged = false;
            nextToken = 0;
        }

        /// <summary>
        /// Accepts only ZDOs whose prefab is a known item, and does nothing until the prefab maps
        /// can be built.
        /// </summary>
        internal static void ObserveZdo(ZDO zdo)
        {
            if (zdo == null) return;
            if (!EnsurePrefabMaps()) return;
            if (!ItemPrefabs.ContainsKey(zdo.GetPrefab())) return;
            RegisterDrop(zdo);
        }

        /// <summary>
        /// Entry point for live ItemDrop components. It resolves the network view's ZDO and routes
        /// it through the same prefab filter as deserialized ZDOs. Any exception is swallowed, so a
        /// half-initialised component is silently ignored.
        /// </summary>
        internal static void RegisterDrop(ItemDrop drop)
        {
            if (drop == null) return;
            try
            {
                ZNetView netView = drop.GetComponent<ZNetView>();
                if (netView == null || !netView.IsValid()) return;
                ObserveZdo(netView.GetZDO());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds a drop only when its ZDO is valid and no more than 120 seconds old. The linear id
        /// scan makes repeated calls from Awake, Start, Deserialize and discovery harmless.
        /// </summary>
        private static void RegisterDrop(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid()) return;
            if (!IsRecentGroundDrop(zdo)) return;

            ZDOID id = zdo.m_uid;
            for (int i = 0; i < Drops.Count; i++)
            {
                if (Drops[i] != null && Drops[i].Id == id) return;
            }

            float now = Time.realtimeSinceStartup;
            // The first attempt is held back one second after registration.
            Drops.Add(new DropEntry { Id = id, RegisteredAt = now, EarliestAttempt = now + 1f });
        }

        /// <summary>
        /// Runs only on the server with the feature enabled. Discovery runs every 8 seconds and is
        /// independent of the 0.5-second processing gate, so it still runs on calls where
        /// processing returns early.
        /// </summary>
        internal static void Tick()
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null || !Plugin.IsServer() || !plugin.AutoStoreEnabledValue) return;
            if (!EnsurePrefabMaps()) return;

            float now = Time.realtimeSinceStartup;

            if (now >= nextDiscovery)
            {
                nextDiscovery = now + 8f;
                DiscoverNearbyDrops();
            }
            if (now < nextTick) return;
            nextTick = now + 0.5f;
            // Pruning has its own 10-second timer, so most calls return from Prune at once.
            Prune(now);
            if (Drops.Count == 0) return;

            // The budget counts drops actually handed to TryStore, not drops looked at. With
            // budget 5 and 3 drops it is clamped to 3. `limit` stops a full loop when every entry
            // is skipped, so one tick looks at each entry at most once.
            int budget = plugin.AutoStoreMaxDropsPerTickValue;
            if (budget > Drops.Count) budget = Drops.Count;
            int limit = Drops.Count;
            int examined = 0;
            int processed = 0;
            // Network time in DateTime ticks, the unit used by PendingDeadline. It is zero when no
            // network instance exists.
            long leaseNow = ZNet.instance == null ? 0L : ZNet.instance.GetTime().Ticks;

            while (examined < limit && processed < budget && Drops.Count > 0)
            {
                // Wraps the cursor, which can equal Drops.Count after the last entry or after a
                // prune.
                if (cursor >= Drops.Count) cursor = 0;
                DropEntry entry = Drops[cursor++];
                examined++;
                // Skips entries still backing off, and entries whose last request has not yet
                // passed the lease check.
                if (entry == null || now < entry.EarliestAttempt) continue;
                if (!SolvaVik.Automation.StoreLease.CanDispatch(
                    leaseNow, entry.PendingDeadline)) continue;
                ZDO dropZdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(entry.Id);
                // A drop is only worth processing if the server or some peer able to store has it
                // in a loaded area.
                if (dropZdo == null || !dropZdo.IsValid() || !HasActiveStoreClient(dropZdo)) continue;

                processed++;
                bool done = false;
                try { done = TryStore(entry, dropZdo, plugin, now); }
                catch (Exception ex) { plugin.LogAutoStoreError("Ground-drop transfer failed: " + ex.Message); }
                // When an entry at or before the cursor is removed, the cursor moves back by one
                // so that the following entry is not skipped.
                if (done)
                {
                    int removeIndex = Drops.IndexOf(entry);
                    if (removeIndex >= 0)
                    {
                        if (removeIndex < cursor) cursor--;
                        Drops.RemoveAt(removeIndex);
                        if (cursor < 0) cursor = 0;
                    }
                }
                else entry.EarliestAttempt = Math.Max(entry.EarliestAttempt, now + 1f);
            }
        }

        /// <summary>
        /// True if the server has the drop instantiated locally, or if any connected peer both
        /// supports the store handshake and has the drop inside its active area.
        /// </summary>
        private static bool HasActiveStoreClient(ZDO drop)
        {
            if (CanOwnerLoad(drop, ZDOMan.GetSessionID())) return true;
            if (ZNet.instance == null) return false;
            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            if (peers == null) return false;
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer peer = peers[i];
                if (peer != null && OwnerAutomationBridge.CanStore(peer.m_uid) &&
                    CanOwnerLoad(drop, peer.m_uid)) return true;
            }
            return false;
        }

        /// <summary>
        /// For the server's own session id, the object must be instantiated in the local scene. For
        /// any other id, the owner must be a ready peer whose reference position has the object
        /// inside its active area.
        /// </summary>
        private static bool CanOwnerLoad(ZDO zdo, long owner)
        {
            if (zdo == null) return false;
            if (owner == ZDOMan.GetSessionID())
                return ZNetScene.instance != null && ZNetScene.instance.FindInstance(zdo.m_uid) != null;
            ZNetPeer peer = OwnerAutomationBridge.FindPeer(owner);
            return peer != null && peer.IsReady() &&
                   ZNetScene.InActiveArea(zdo.GetPosition(), peer.GetRefPos());
        }

        /// <summary>
        /// Builds the item and chest maps once and caches success. It returns false and retries on
        /// later calls while the scene or item database is still empty, or while either map ends up
        /// empty.
        /// </summary>
        private static bool EnsurePrefabMaps()
        {
            if (prefabMapsReady) return true;
            if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null || ZNetScene.instance.m_prefabs.Count == 0) return false;
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0) return false;

            ItemPrefabs.Clear();
            BuildableContainerPrefabs.Clear();

            // Item prefabs are found among all networked scene prefabs, with the ItemDrop taken
            // from the root or from a child. When names hash to the same key, the first one wins.
            for (int i = 0; i < ZNetScene.instance.m_prefabs.Count; i++)
            {
                GameObject prefab = ZNetScene.instance.m_prefabs[i];
                if (prefab == null) continue;
                int hash = prefab.name.GetStableHashCode();
                ItemDrop item = prefab.GetComponent<ItemDrop>();
                if (item == null) item = prefab.GetComponentInChildren<ItemDrop>();
                if (item != null && !ItemPrefabs.ContainsKey(hash)) ItemPrefabs.Add(hash, item);
            }

            // Chest prefabs come from the build-piece tables of every item. Wagon containers,
            // containers that destroy themselves when empty, and prefab names containing "private"
            // are all excluded.
            for (int i = 0; i < ObjectDB.instance.m_items.Count; i++)
            {
                GameObject itemPrefab = ObjectDB.instance.m_items[i];
                if (itemPrefab == null) continue;
                ItemDrop itemDrop = itemPrefab.GetComponent<ItemDrop>();
                if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null) continue;
                PieceTable table = itemDrop.m_itemData.m_shared.m_buildPieces;
                if (table == null || table.m_pieces == null) continue;
                for (int p = 0; p < table.m_pieces.Count; p++)
                {
                    GameObject pieceObject = table.m_pieces[p];
                    if (pieceObject == null) continue;
                    Container container = pieceObject.GetComponent<Container>();
                    if (container == null) container = pieceObject.GetComponentInChildren<Container>();
                    if (container == null || container.m_wagon != null || container.m_autoDestroyEmpty) continue;
                    string prefabName = pieceObject.name ?? "";
                    if (prefabName.IndexOf("private", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    int hash = prefabName.GetStableHashCode();
                    if (!BuildableContainerPrefabs.ContainsKey(hash)) BuildableContainerPrefabs.Add(hash, container);
                }
            }
            if (BuildableContainerPrefabs.Count == 0)
            {
                // Fall back once to validated Piece prefabs, never all containers.
                for (int i = 0; i < ZNetScene.instance.m_prefabs.Count; i++)
                {
                    GameObject prefab = ZNetScene.instance.m_prefabs[i];
                    if (prefab == null) continue;
                    Piece piece = prefab.GetComponent<Piece>();
                    if (piece == null) piece = prefab.GetComponentInChildren<Piece>();
                    if (piece == null) continue;
                    Container container = prefab.GetComponent<Container>();
                    if (container == null) container = prefab.GetComponentInChildren<Container>();
                    if (container == null || container.m_wagon != null || container.m_autoDestroyEmpty) continue;
                    string prefabName = prefab.name ?? "";
                    if (prefabName.IndexOf("private", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    int hash = prefabName.GetStableHashCode();
                    if (!BuildableContainerPrefabs.ContainsKey(hash)) BuildableContainerPrefabs.Add(hash, container);
                }
            }

            // Readiness requires both maps to be non-empty, because a drop with no chest types can
            // never be stored.
            prefabMapsReady = ItemPrefabs.Count > 0 && BuildableContainerPrefabs.Count > 0;
            if (prefabMapsReady && !registryLogged)
            {
                registryLogged = true;
                Plugin plugin = Plugin.Instance;
                if (plugin != null) plugin.LogAutoStoreRegistry(ItemPrefabs.Count, BuildableContainerPrefabs.Count);
            }
            return prefabMapsReady;
        }

        /// <summary>
        /// Scans the sector around each peer's reference position for item ZDOs and registers them.
        /// This catches drops that no hook reported. The discovered count includes drops that
        /// RegisterDrop later rejects as too old or already listed.
        /// </summary>
        private static void DiscoverNearbyDrops()
        {
            if (ZDOMan.instance == null || ZoneSystem.instance == null || ZNet.instance == null) return;
            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            int peerCount = peers == null ? 0 : peers.Count;
            int scanned = 0;
            int discovered = 0;
            DiscoverySectorKeys.Clear();
            if (peers != null)
            {
                for (int i = 0; i < peers.Count; i++)
                {
                    ZNetPeer peer = peers[i];
                    if (peer == null) continue;
                    // Peers sharing a sector produce the same key, so Add returns false and the
                    // second scan is skipped.
                    Vector2s peerZone = ZoneSystem.GetZone(peer.m_refPos);
                    long sectorKey = SectorKey(peerZone);
                    if (!DiscoverySectorKeys.Add(sectorKey)) continue;
                    SectorObjects.Clear();
                    ZDOMan.instance.FindSectorObjects(peerZone, new SimulationDistance(1, 0, false), SectorObjects, null);
                    scanned += SectorObjects.Count;
                    for (int j = 0; j < SectorObjects.Count; j++)
                    {
                        ZDO zdo = SectorObjects[j];
                        if (zdo == null || !zdo.IsValid() || !ItemPrefabs.ContainsKey(zdo.GetPrefab())) continue;
                        discovered++;
                        RegisterDrop(zdo);
                    }
                }
            }
            SectorObjects.Clear();
            DiscoverySectorKeys.Clear();

            float now = Time.realtimeSinceStartup;
            // Discovery runs every 8 seconds but logs at most every 10 seconds, so some passes log
            // nothing.
            if (now >= nextDiscoveryLog)
            {
                nextDiscoveryLog = now + 10f;
                Plugin plugin = Plugin.Instance;
                if (plugin != null) plugin.LogAutoStoreDiscovery(peerCount, scanned, discovered, Drops.Count);
            }
        }

        /// <summary>
        /// Checks eligibility, picks a chest owner and candidate chests, then sends a store
        /// request. It returns false on every path, so the entry stays registered, gets a
        /// one-second backoff, and learns the outcome later through OnResult. Prune removes it once
        /// its ZDO is gone.
        /// </summary>
        private static bool TryStore(DropEntry entry, ZDO dropZdo, Plugin plugin, float now)
        {
            if (entry == null || dropZdo == null || plugin == null) return false;
            long leaseNow = ZNet.instance == null ? 0L : ZNet.instance.GetTime().Ticks;
            if (!SolvaVik.Automation.StoreLease.CanDispatch(leaseNow, entry.PendingDeadline)) return false;

            ItemDrop prefab;
            if (!ItemPrefabs.TryGetValue(dropZdo.GetPrefab(), out prefab) || prefab == null) return false;

            // Item data is rebuilt from the prefab plus the drop's ZDO, so the stack size and type
            // checks reflect the actual dropped item.
            ItemDrop.ItemData loaded = LoadItemData(prefab, dropZdo);
            if (loaded == null || loaded.m_shared == null) return false;

            bool isPiece = dropZdo.GetBool(ZDOVars.s_piece, false);
            bool isConsumable = loaded.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
            if (!ServerQoLRules.ShouldAutoStoreItem(plugin.AutoStoreEnabledValue, prefab.m_autoPickup, isPiece, loaded.m_shared.m_maxStackSize, isConsumable)) return false;
            // An empty or corrupt stack has nothing to move.
            if (loaded.m_stack <= 0) return false;

            Vector3 p = dropZdo.GetPosition();
            float minPlayerDistance = plugin.AutoStoreMinPlayerDistanceValue;
            // Nearby players are only looked for when a minimum distance is configured. The
            // protection rule weighs how long ago the drop was registered against the configured
            // seconds.
            bool playerNearby = minPlayerDistance > 0f && IsAnyPeerInRange(p, minPlayerDistance);
            if (ServerQoLRules.IsPlayerProtectionActive(
                now - entry.RegisteredAt,
                plugin.AutoStorePlayerProtectionSecondsValue,
                playerNearby)) return false;

            long ownerId; List<ZDOID> candidates; string targetSearchError;
            // On failure the diagnostic string explains why no chest was usable, and it is logged
            // with throttling.
            if (!FindTargetDirect(entry, dropZdo, p, plugin.AutoStoreRangeValue, out ownerId,
                out candidates, out targetSearchError))
            {
                LogWaitRateLimited(plugin, loaded.m_shared.m_name, targetSearchError, now);
                return false;
            }

            // Resetting at int.MaxValue stops the pre-increment from overflowing; the next token
            // issued is then 1.
            if (nextToken == int.MaxValue) nextToken = 0;
            entry.PendingToken = ++nextToken;
            entry.PendingOwner = ownerId;
            // 100,000,000 ticks of 100 ns is a 10-second lease on this request.
            entry.PendingDeadline = leaseNow + 100000000L;
            // Payload order: drop id, token, deadline, range, candidate count, then each candidate
            // id. The receiving owner must read the fields in exactly this order.
            ZPackage package = new ZPackage();
            package.Write(dropZdo.m_uid);
            package.Write(entry.PendingToken);
            package.Write(entry.PendingDeadline);
            package.Write(plugin.AutoStoreRangeValue);
            package.Write(candidates.Count);
            foreach (ZDOID id in candidates) package.Write(id);
            // When the request cannot be sent, the deadline goes back to zero, the value carried
            // by an entry that was never dispatched.
            if (!OwnerAutomationBridge.DispatchStore(ownerId, package))
            {
                entry.PendingDeadline = 0L;
                LogWaitRateLimited(plugin, loaded.m_shared.m_name,
                    "waiting for a connected AutoStore v3 chest owner", now);
            }
            entry.EarliestAttempt = now + 1f;
            return false;
        }

        /// <summary>
        /// Filters the cached chests in the drop's sector by range, backpack flags, in-use state,
        /// owner support and loaded area, and counts each rejection for the diagnostic. It returns
        /// one owner and up to 64 of that owner's chests, nearest first.
        /// </summary>
        private static bool FindTargetDirect(DropEntry entry, ZDO drop, Vector3 position, float range,
            out long owner, out List<ZDOID> candidates, out string diagnostic)
        {
            owner = 0L; candidates = null; diagnostic = "no nearby eligible buildable chest";
            if (ZDOMan.instance == null || ZoneSystem.instance == null || range <= 0f) return false;
            List<ZDO> chests = new List<ZDO>();
            int nearby = 0; int open = 0; int noV3 = 0; int outsideLoadedArea = 0;
            // Reuse the listing for every drop in this sector.
            List<ZDOID> sectorIds = GetCachedChestIds(ZoneSystem.GetZone(position), Time.realtimeSinceStartup);
            for (int rawIndex = 0; rawIndex < sectorIds.Count; rawIndex++)
            {
                ZDO raw = ZDOMan.instance.GetZDO(sectorIds[rawIndex]);
                if (raw == null || !raw.IsValid() || !BuildableContainerPrefabs.ContainsKey(raw.GetPrefab())) continue;
                Vector3 offset = raw.GetPosition() - position;
                // Compares squared distances, so a 10 m range accepts offsets up to 100.
                if (offset.sqrMagnitude > range * range) continue;
                nearby++;
                if (raw.GetBool("RHSQOL_RustyBackpack", false) || raw.GetBool("RHSQOL_RustyBackpack_Grave", false)) continue;
                // Chests currently in use are counted as open and skipped.
                if (raw.GetInt(ZDOVars.s_inUse, 0) != 0) { open++; continue; }
                if (!OwnerAutomationBridge.CanStore(raw.GetOwner())) { noV3++; continue; }
                // The chest's owner must have both the drop and the chest loaded to perform the
                // transfer.
                if (!CanOwnerLoad(drop, raw.GetOwner()) || !CanOwnerLoad(raw, raw.GetOwner())) { outsideLoadedArea++; continue; }
                chests.Add(raw);
            }
            chests.Sort((a, b) =>
                (a.GetPosition() - position).sqrMagnitude.CompareTo((b.GetPosition() - position).sqrMagnitude));
            List<long> owners = new List<long>();
            // If the drop's own owner also owns an eligible chest, that owner goes first. The
            // remaining owners follow in order of their nearest chest.
            foreach (ZDO chest in chests)
                if (chest.GetOwner() == drop.GetOwner()) { owners.Add(drop.GetOwner()); break; }
            foreach (ZDO chest in chests)
                if (!owners.Contains(chest.GetOwner())) owners.Add(chest.GetOwner());
            if (owners.Count == 0)
            {
                diagnostic = "nearbyChests=" + nearby + " openChests=" + open +
                             " ownersWithoutAutoStoreV3=" + noV3 +
                             " ownersOutsideLoadedArea=" + outsideLoadedArea +
                             " range=" + range.ToString("0.#") + "m";
                return false;
            }
            // Example: with owners [A, B] and OwnerCursor 0, this attempt picks A and stores 1;
            // the next attempt picks B and stores 0 again.
            owner = owners[entry.OwnerCursor % owners.Count];
            entry.OwnerCursor = (entry.OwnerCursor + 1) % owners.Count;
            candidates = new List<ZDOID>();
            for (int i = 0; i < chests.Count; i++)
            {
                ZDO chest = chests[i];
                if (chest.GetOwner() == owner && candidates.Count < 64) candidates.Add(chest.m_uid);
            }
            return candidates.Count > 0;
        }

        /// <summary>
        /// Handles a chest owner's reply, read in order as drop id, token, status, amount and chest
        /// id. Replies for unknown drops, or whose token and sender do not match the pending
        /// request, are ignored. A successful store pushes the next attempt at least 10 seconds
        /// out; any other status is logged with throttling, keyed by drop id.
        /// </summary>
        internal static void OnResult(long sender, ZPackage result)
        {
            if (!Plugin.IsServer() || result == null || ZNet.instance == null) return;
            try
            {
                // Rewinds the package so reading starts at the first field whatever was read from
                // it before.
                result.SetPos(0);
                ZDOID dropId = result.ReadZDOID();
                int token = result.ReadInt();
                string status = result.ReadString();
                int amount = result.ReadInt();
                ZDOID chestId = result.ReadZDOID();
                DropEntry entry = Drops.Find(d => d != null && d.Id == dropId);
                if (entry == null || !SolvaVik.Automation.StoreLease.Matches(
                    entry.PendingToken, entry.PendingOwner, token, sender)) return;
                if (status == "stored" && amount > 0)
                {
                    Plugin.Instance.LogOwnerAutomation("STORED live-owner drop=" + dropId +
                                                       " count=" + amount + " chest=" + chestId);
                    entry.EarliestAttempt = Math.Max(entry.EarliestAttempt, Time.realtimeSinceStartup + 10f);
                }
                else LogWaitRateLimited(Plugin.Instance, dropId.ToString(),
                    status + "; chestOwner=" + sender, Time.realtimeSinceStartup);
            }
            catch (Exception ex)
            {
                // A truncated or malformed package lands here and is only logged.
                if (Plugin.Instance != null) Plugin.Instance.LogAutoStoreError("Invalid owner result: " + ex.Message);
            }
        }

        /// <summary>
        /// Packs a sector into one long, with x in the high 32 bits and y in the low 32 bits.
        /// Casting y to uint stops sign extension: with y = -1 the low word is 0xFFFFFFFF, and x's
        /// bits stay intact.
        /// </summary>
        private static long SectorKey(Vector2s sector)
        {
            return ((long)sector.x << 32) ^ (uint)sector.y;
        }

        /// <summary>
        /// Returns the list held by the cache, so callers must only read it. An expired entry
        /// object is refilled in place rather than replaced.
        /// </summary>
        private static List<ZDOID> GetCachedChestIds(Vector2s sector, float now)
        {
            long key = SectorKey(sector);
            ChestSectorCacheEntry entry;
            if (ChestSectorCache.TryGetValue(key, out entry) && entry != null && now < entry.ExpiresAt)
                return entry.ChestIds;
            if (entry == null) entry = new ChestSectorCacheEntry();
            // Bound worst-case server churn in town/player-dense roaming areas.
            if (ChestSectorCache.Count > 256) ChestSectorCache.Clear();
            entry.ChestIds.Clear();
            SectorObjects.Clear();
            ZDOMan.instance.FindSectorObjects(sector, new SimulationDistance(1, 0, false), SectorObjects, null);
            for (int i = 0; i < SectorObjects.Count; i++)
            {
                ZDO zdo = SectorObjects[i];
                if (zdo != null && zdo.IsValid() && BuildableContainerPrefabs.ContainsKey(zdo.GetPrefab()))
                    entry.ChestIds.Add(zdo.m_uid);
            }
            SectorObjects.Clear();
            // A listing stays valid for two seconds, so chests built or removed after a scan go
            // unseen until it expires.
            entry.ExpiresAt = now + 2f;
            ChestSectorCache[key] = entry;
            return entry.ChestIds;
        }

        /// <summary>
        /// A missing spawn time, a missing network instance, a negative age or any exception all
        /// count as recent. Otherwise a drop spawned 150 seconds ago fails the 120-second limit.
        /// </summary>
        private static bool IsRecentGroundDrop(ZDO zdo)
        {
            if (zdo == null) return false;
            try
            {
                long spawnTicks = zdo.GetLong(ZDOVars.s_spawnTime, 0L);
                if (spawnTicks <= 0L || ZNet.instance == null) return true;

                DateTime spawnTime = new DateTime(spawnTicks);
                double ageSeconds = (ZNet.instance.GetTime() - spawnTime).TotalSeconds;
                if (ageSeconds < 0d) return true;

                return ageSeconds <= 120d;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Uses each peer's reference position, which can differ from the player's exact position.
        /// </summary>
        private static bool IsAnyPeerInRange(Vector3 position, float range)
        {
            if (range <= 0f || ZNet.instance == null) return false;
            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            if (peers == null || peers.Count == 0) return false;

            float maxDistanceSq = range * range;
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer peer = peers[i];
                if (peer == null) continue;
                float distanceSq = (peer.m_refPos - position).sqrMagnitude;
                if (distanceSq <= maxDistanceSq) return true;
            }
            return false;
        }

        /// <summary>
        /// Throttles wait messages to one per item key every 20 seconds. Logs at t=5 and t=15 give
        /// only the first; t=26 logs again. A null or empty name shares the key "unknown".
        /// </summary>
        private static void LogWaitRateLimited(Plugin plugin, string itemName, string reason, float now)
        {
            if (plugin == null)
            {
                return;
            }

            string key = string.IsNullOrEmpty(itemName) ? "unknown" : itemName;
            float lastAt;
            if (LastWaitLogByItem.TryGetValue(key, out lastAt) && (now - lastAt) < 20f)
            {
                return;
            }

            LastWaitLogByItem[key] = now;
            plugin.LogAutoStoreWait(key, reason);
        }

        /// <summary>
        /// Works on a clone so that the prefab's shared item data is never changed, then overlays
        /// the drop's state from its ZDO. Any failure yields null, and the drop is then not stored.
        /// </summary>
        private static ItemDrop.ItemData LoadItemData(ItemDrop prefab, ZDO zdo)
        {
            if (prefab == null || prefab.m_itemData == null || zdo == null) return null;
            try
            {
                ItemDrop.ItemData clone = prefab.m_itemData.Clone();
                clone.m_dropPrefab = prefab.gameObject;
                ItemDrop.LoadFromZDO(clone, zdo, -1);
                return clone;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Drops entries whose ZDO no longer exists, at most every 10 seconds. It iterates
        /// backwards so that RemoveAt does not shift entries still to be checked. Without a ZDO
        /// manager every entry is dropped.
        /// </summary>
        private static void Prune(float now)
        {
            if (now < nextPrune) return;
            nextPrune = now + 10f;
            if (ZDOMan.instance == null) { Drops.Clear(); cursor = 0; return; }
            for (int i = Drops.Count - 1; i >= 0; i--)
            {
                DropEntry entry = Drops[i];
                if (entry == null || ZDOMan.instance.GetZDO(entry.Id) == null) Drops.RemoveAt(i);
            }
            // A cursor equal to Count is allowed here; Tick wraps it to zero before use.
            if (cursor > Drops.Count) cursor = 0;
        }

    }

    [HarmonyPatch(typeof(ZDO), "Deserialize")]
    internal static class AutoStoreZdoDeserializePatch
    {
        /// <summary>
        /// On the server, every deserialized ZDO is offered to the module, which filters it by item
        /// prefab and age.
        /// </summary>
        private static void Postfix(ZDO __instance)
        {
            if (Plugin.IsServer()) AutoStoreModule.ObserveZdo(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    internal static class AutoStoreItemDropAwakePatch
    {
        /// <summary>
        /// Awake and Start both register the same drop; duplicates are rejected by the id check in
        /// RegisterDrop.
        /// </summary>
        private static void Postfix(ItemDrop __instance)
        {
            AutoStoreModule.RegisterDrop(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "Start")]
    internal static class AutoStoreItemDropStartPatch
    {
        /// <summary>
        /// Runs again after Start, when the network view may have become valid after being invalid
        /// during Awake.
        /// </summary>
        private static void Postfix(ItemDrop __instance)
        {
            AutoStoreModule.RegisterDrop(__instance);
        }
    }
}
