/*
 * Feeds smelter-type stations from nearby chests, run from the server. Tick, at most every 2 s,
 * scans objects around each connected peer's zone, counting each zone and each station once. It
 * passes each station to ProcessStation, and ProcessSmelter is the same entry for one known
 * Smelter component. ProcessStation gathers eligible chests in range. Chests owned by the
 * station's owner go into one request sent through OwnerAutomationBridge. Each chest with another
 * owner may get a handoff request, tracked in Handoffs by token and deadline, with at most two
 * sent per pass. OnHandoffResult matches replies against that table and only logs them. Prefab
 * maps and state are built lazily and reset by Clear.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SolvaVik.ServerQoL
{
    internal static class AutoProcessModule
    {
        /// <summary>
        /// Outstanding handoff for one chest: Token is this request's unique number, Owner the peer
        /// expected to answer, Deadline in network-time ticks, Station the processor it was made
        /// for.
        /// </summary>
        private sealed class Handoff
        {
            internal int Token;
            internal long Owner;
            internal long Deadline;
            internal ZDOID Station;
        }

        /// <summary>
        /// Keyed by chest id, so a newer handoff for the same chest replaces the older entry and
        /// the old token stops matching.
        /// </summary>
        private static readonly Dictionary<ZDOID, Handoff> Handoffs = new Dictionary<ZDOID, Handoff>();
        /// <summary>
        /// Pre-incremented, so the first token is 1; Clear resets it to 0.
        /// </summary>
        private static int nextHandoffToken;

        /// <summary>
        /// Buildable chest prefabs by stable name hash; the stored component supplies the prefab's
        /// privacy setting.
        /// </summary>
        private static readonly Dictionary<int, Container> BuildableContainerPrefabs =
            new Dictionary<int, Container>();
        /// <summary>
        /// Processor prefabs by stable name hash; the stored Smelter supplies m_maxFuel and
        /// m_maxOre for the fullness check.
        /// </summary>
        private static readonly Dictionary<int, Smelter> ProcessorPrefabs = new Dictionary<int, Smelter>();
        /// <summary>
        /// These three lists are reusable buffers, emptied before and after each use so no ZDO
        /// references survive between calls.
        /// </summary>
        private static readonly List<ZDO> DiscoveryObjects = new List<ZDO>();
        private static readonly List<ZDO> SectorObjects = new List<ZDO>();
        private static readonly List<ZDO> Nearby = new List<ZDO>();
        /// <summary>
        /// Neighbouring zone scans can return the same station, so this keeps each station to one
        /// pass per tick.
        /// </summary>
        private static readonly HashSet<ZDOID> SeenStations = new HashSet<ZDOID>();
        private static readonly HashSet<long> DiscoverySectorKeys = new HashSet<long>();
        private static readonly HashSet<int> LoggedProcessorPrefabs = new HashSet<int>();
        /// <summary>
        /// Last wait-log time per station, used for its 10 s limit; entries are only removed by
        /// Clear.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> LastWaitLog = new Dictionary<ZDOID, float>();

        private static bool prefabMapsReady;
        private static bool registryLogged;
        private static float nextTick;
        private static float nextDiscoveryLog;

        internal static void Clear()
        {
            Handoffs.Clear();
            nextHandoffToken = 0;
            BuildableContainerPrefabs.Clear();
            ProcessorPrefabs.Clear();
            DiscoveryObjects.Clear();
            SectorObjects.Clear();
            Nearby.Clear();
            SeenStations.Clear();
            DiscoverySectorKeys.Clear();
            LoggedProcessorPrefabs.Clear();
            LastWaitLog.Clear();
            prefabMapsReady = false;
            registryLogged = false;
            nextTick = 0f;
            nextDiscoveryLog = 0f;
        }

        internal static void Tick()
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null || !Plugin.IsServer() || !plugin.AutoProcessEnabledValue) return;
            if (!EnsurePrefabMaps()) return;
            if (ZDOMan.instance == null || ZoneSystem.instance == null || ZNet.instance == null) return;

            float now = Time.realtimeSinceStartup;
            if (now < nextTick) return;
            // Every tick call does the cheap checks, but a full scan happens only once per 2 s.
            nextTick = now + 2f;

            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            int peerCount = peers == null ? 0 : peers.Count;
            int objectCount = 0;
            int stationCount = 0;
            SeenStations.Clear();
            DiscoverySectorKeys.Clear();
            if (peers != null)
            {
                for (int i = 0; i < peers.Count; i++)
                {
                    ZNetPeer peer = peers[i];
                    if (peer == null) continue;
                    Vector2s sector = ZoneSystem.GetZone(peer.m_refPos);
                    // Packs the zone into one key: x shifted into the high 32 bits, y taken as
                    // unsigned into the low 32. For example, (2, -1) gives 0x2_FFFFFFFF, so
                    // negative y can't spill into x.
                    long sectorKey = ((long)sector.x << 32) ^ (uint)sector.y;
                    // Peers standing in the same zone share one scan.
                    if (!DiscoverySectorKeys.Add(sectorKey)) continue;
                    DiscoveryObjects.Clear();
                    // DiscoveryObjects is cleared first because FindSectorObjects adds to the list
                    // it is given.
                    ZDOMan.instance.FindSectorObjects(sector, new SimulationDistance(1, 0), DiscoveryObjects);
                    objectCount += DiscoveryObjects.Count;
                    for (int objectIndex = 0; objectIndex < DiscoveryObjects.Count; objectIndex++)
                    {
                        ZDO stationZdo = DiscoveryObjects[objectIndex];
                        Smelter stationPrefab;
                        if (stationZdo == null || !stationZdo.IsValid()
                            || !ProcessorPrefabs.TryGetValue(stationZdo.GetPrefab(), out stationPrefab)
                            || stationPrefab == null || !SeenStations.Add(stationZdo.m_uid)) continue;
                        stationCount++;
                        // A failure on one station is logged and the scan moves on to the rest.
                        try
                        {
                            ProcessStation(stationPrefab, stationZdo, plugin);
                        }
                        catch (Exception ex)
                        {
                            plugin.LogAutoProcessError("Dedicated-server processor pass failed: " + ex.Message);
                        }
                    }
                }
            }
            DiscoveryObjects.Clear();
            DiscoverySectorKeys.Clear();
            // The discovery summary is logged at most every 10 s, with counts from the current
            // tick only.
            if (now >= nextDiscoveryLog)
            {
                nextDiscoveryLog = now + 10f;
                plugin.LogAutoProcessDiscovery(peerCount, objectCount, stationCount);
            }
        }

        internal static void ProcessSmelter(Smelter smelter)
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null || smelter == null) return;
            if (!Plugin.IsServer() || !plugin.AutoProcessEnabledValue) return;
            // The same maps are needed here as in Tick, since ProcessStation looks chests up in
            // them.
            if (!EnsurePrefabMaps()) return;

            ZNetView view = GetStationNetView(smelter);
            if (view == null || !view.IsValid()) return;
            ZDO stationZdo = view.GetZDO();
            if (stationZdo == null || !stationZdo.IsValid()) return;
            ProcessStation(smelter, stationZdo, plugin);
        }

        private static void ProcessStation(Smelter smelter, ZDO stationZdo, Plugin plugin)
        {
            if (smelter == null || stationZdo == null || plugin == null) return;
            try
            {
                int prefabHash = stationZdo.GetPrefab();
                // HashSet.Add returns true only once per prefab, so each processor type is logged
                // a single time.
                if (LoggedProcessorPrefabs.Add(prefabHash))
                {
                    plugin.LogAutoProcessStation(smelter, prefabHash);
                }
            }
            catch { }

            float range = plugin.AutoProcessRangeValue;
            // A range of zero or less turns feeding off without any log.
            if (range <= 0f) return;

            long stationCreator = stationZdo.GetLong(ZDOVars.s_creator);
            BuildNearbyList(stationZdo.GetPosition(), range, stationCreator);
            if (Nearby.Count == 0)
            {
                LogWaitRateLimited(plugin, stationZdo,
                    "no eligible buildable source chest within " + range.ToString("0.#") + "m");
                return;
            }

            // The chest with the same owner as the station can be sent in the direct request;
            // owner here is the station ZDO's current owner.
            long owner = stationZdo.GetOwner();
            // Nothing is sent, not even handoffs, unless the bridge accepts this owner.
            if (!OwnerAutomationBridge.CanRun(owner))
            {
                LogWaitRateLimited(plugin, stationZdo,
                    "waiting for updated QoL on the processor owner; no items removed");
                return;
            }
            var eligible = new List<ZDOID>();
            int handoffs = 0;
            // At most 64 chests go into one request, and at most two handoffs are started per
            // call; a chest whose handoff is refused is simply skipped this pass.
            for (int i = 0; i < Nearby.Count && eligible.Count < 64; i++)
            {
                ZDO container = Nearby[i];
                if (container.GetOwner() == owner)
                {
                    eligible.Add(container.m_uid);
                    continue;
                }
                if (handoffs < 2 && RequestHandoff(stationZdo, container, range, plugin)) handoffs++;
            }
            // If only other owners' chests are in range, the handoffs above are the only action
            // this pass.
            if (eligible.Count == 0)
            {
                LogWaitRateLimited(plugin, stationZdo,
                    "waiting for a closed source chest handoff; updated QoL and loaded station/chest required on both owners; no items removed");
                return;
            }
            // Request layout, read back in this order by the receiver: a leading int 1, station
            // id, range, fuel and ore transfer limits, fuel and ore keep-back amounts, chest
            // count, then each chest id.
            var request = new ZPackage();
            request.Write(1);
            request.Write(stationZdo.m_uid);
            request.Write(range);
            request.Write(plugin.MaxFuelTransfersPerTickValue);
            request.Write(plugin.MaxOreTransfersPerTickValue);
            request.Write(plugin.LeaveAtLeastFuelValue);
            request.Write(plugin.LeaveAtLeastOreValue);
            request.Write(eligible.Count);
            for (int i = 0; i < eligible.Count; i++) request.Write(eligible[i]);
            OwnerAutomationBridge.Dispatch(stationZdo, request);
        }

        /// <summary>
        /// The server itself counts as able to load only when both objects are instantiated in
        /// ZNetScene. Another peer must be ready, with both positions in the active area around its
        /// reference position.
        /// </summary>
        private static bool OwnerCanLoad(long owner, ZDO station, ZDO container)
        {
            if (owner == ZDOMan.GetSessionID())
                return ZNetScene.instance != null && ZNetScene.instance.FindInstance(station.m_uid) != null
                    && ZNetScene.instance.FindInstance(container.m_uid) != null;
            ZNetPeer peer = OwnerAutomationBridge.FindPeer(owner);
            return peer != null && peer.IsReady() && ZNetScene.InActiveArea(station.GetPosition(), peer.GetRefPos())
                && ZNetScene.InActiveArea(container.GetPosition(), peer.GetRefPos());
        }

        private static bool RequestHandoff(ZDO station, ZDO container, float range, Plugin plugin)
        {
            long stationOwner = station.GetOwner();
            long owner = container.GetOwner();
            // Both the chest owner and the station owner must be handoff-capable and have both
            // objects loaded.
            if (!OwnerAutomationBridge.CanHandoff(owner) || !OwnerAutomationBridge.CanHandoff(stationOwner)
                || !OwnerCanLoad(owner, station, container) || !OwnerCanLoad(stationOwner, station, container))
                return false;
            // The indexer can't miss here, since every station reaching this point was matched
            // against ProcessorPrefabs.
            Smelter prefab = ProcessorPrefabs[station.GetPrefab()];
            // A station full of both fuel and ore gets no handoff. Fuel is rounded up, so 9.2
            // counts as 10 against an m_maxFuel of 10.
            if (Math.Ceiling(station.GetFloat(ZDOVars.s_fuel)) >= prefab.m_maxFuel
                && station.GetInt(ZDOVars.s_queued) >= prefab.m_maxOre) return false;
            // DateTime ticks are 100 ns, so the 100000000 added below sets the deadline 10 s ahead
            // in network time.
            long now = ZNet.instance.GetTime().Ticks;
            Handoff existing;
            // An earlier handoff for this chest blocks a new one unless StoreLease.CanDispatch
            // accepts its deadline at this time.
            if (Handoffs.TryGetValue(container.m_uid, out existing)
                && !SolvaVik.Automation.StoreLease.CanDispatch(now, existing.Deadline)) return false;
            // Once the token counter reaches int.MaxValue, no further handoffs are made until
            // Clear resets it.
            if (nextHandoffToken == int.MaxValue) return false;
            ZNetPeer stationPeer = OwnerAutomationBridge.FindPeer(stationOwner);
            // playerId stays 0 when the station owner isn't found as a peer, for instance when the
            // server owns it.
            long playerId = stationPeer == null ? 0L : stationPeer.m_playerID;
            var handoff = new Handoff { Token = ++nextHandoffToken, Owner = owner,
                Deadline = now + 100000000L, Station = station.m_uid };
            Handoffs[container.m_uid] = handoff;
            var package = new ZPackage();
            package.Write(station.m_uid);
            package.Write(container.m_uid);
            package.Write(handoff.Token);
            package.Write(handoff.Deadline);
            package.Write(stationOwner);
            package.Write(playerId);
            package.Write(range);
            package.Write(plugin.LeaveAtLeastFuelValue);
            package.Write(plugin.LeaveAtLeastOreValue);
            // Field order above must match the handoff receiver's reads: station, chest, token,
            // deadline, station owner, player id, range, fuel and ore keep-back.
            if (OwnerAutomationBridge.DispatchHandoff(owner, package)) return true;
            // The entry stays in Handoffs with its deadline cleared to 0, and CanDispatch judges
            // that on the next attempt.
            handoff.Deadline = 0L;
            return false;
        }

        internal static void OnHandoffResult(long sender, ZPackage result)
        {
            if (!Plugin.IsServer() || Plugin.Instance == null || result == null) return;
            try
            {
                // Reading starts from position 0 no matter where the package was left.
                result.SetPos(0);
                ZDOID source = result.ReadZDOID();
                int token = result.ReadInt();
                string reason = result.ReadString();
                Handoff handoff;
                // Replies are dropped silently unless StoreLease.Matches accepts the token and
                // sender against the stored token and expected owner.
                if (!Handoffs.TryGetValue(source, out handoff) || !SolvaVik.Automation.StoreLease.Matches(
                    handoff.Token, handoff.Owner, token, sender)) return;
                // The reply is only logged, against its station; if the station can't be found,
                // nothing is logged.
                ZDO station = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(handoff.Station);
                if (station != null) LogWaitRateLimited(Plugin.Instance, station,
                    "source chest " + source + " handoff=" + reason);
            }
            catch (Exception ex)
            {
                Plugin.Instance.LogAutoProcessError("Invalid chest handoff result: " + ex.Message);
            }
        }

        private static void BuildNearbyList(Vector3 stationPosition, float range, long stationCreator)
        {
            Nearby.Clear();
            SectorObjects.Clear();
            if (ZDOMan.instance == null || ZoneSystem.instance == null) return;

            Vector2s zone = ZoneSystem.GetZone(stationPosition);
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0), SectorObjects);

            // Squared distances avoid square roots; a range of 5 compares against 25.
            float rangeSq = range * range;
            for (int i = 0; i < SectorObjects.Count; i++)
            {
                ZDO containerZdo = SectorObjects[i];
                if (containerZdo == null || !containerZdo.IsValid()) continue;

                Container containerPrefabComponent;
                if (!BuildableContainerPrefabs.TryGetValue(containerZdo.GetPrefab(), out containerPrefabComponent)
                    || containerPrefabComponent == null) continue;
                // Chests currently in use are left alone.
                if (containerZdo.GetInt(ZDOVars.s_inUse) != 0) continue;
                // Backpack and backpack-grave containers are never used as sources.
                if (containerZdo.GetBool("RHSQOL_RustyBackpack")
                    || containerZdo.GetBool("RHSQOL_RustyBackpack_Grave")) continue;

                Vector3 containerPos = containerZdo.GetPosition();
                float distSq = (containerPos - stationPosition).sqrMagnitude;
                if (distSq > rangeSq) continue;

                long chestCreator = containerZdo.GetLong(ZDOVars.s_creator);
                if (!CanUseContainer(containerPrefabComponent, stationCreator, chestCreator)) continue;

                Nearby.Add(containerZdo);
            }
            SectorObjects.Clear();
        }

        private static bool CanUseContainer(Container prefab, long stationCreator, long chestCreator)
        {
            if (prefab == null) return false;
            // Because && binds tighter than ||, non-private chests always pass. Private ones pass
            // only when both creators are equal and the station creator is nonzero.
            return prefab.m_privacy != Container.PrivacySetting.Private
                || stationCreator != 0 && chestCreator == stationCreator;
        }

        private static bool EnsurePrefabMaps()
        {
            if (prefabMapsReady) return true;
            // Returns false until both the scene prefabs and ObjectDB items are loaded, so callers
            // simply wait.
            if (ZNetScene.instance == null
                || ZNetScene.instance.m_prefabs == null
                || ZNetScene.instance.m_prefabs.Count == 0) return false;
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null
                || ObjectDB.instance.m_items.Count == 0) return false;

            ProcessorPrefabs.Clear();
            BuildableContainerPrefabs.Clear();

            for (int i = 0; i < ZNetScene.instance.m_prefabs.Count; i++)
            {
                GameObject prefab = ZNetScene.instance.m_prefabs[i];
                if (prefab == null) continue;
                Smelter candidate = prefab.GetComponent<Smelter>();
                // Checks the root first, then its children.
                if (candidate == null) candidate = prefab.GetComponentInChildren<Smelter>();
                if (candidate == null) continue;
                int hash = prefab.name.GetStableHashCode();
                // When two prefabs share a name hash, the first one found is kept.
                if (!ProcessorPrefabs.ContainsKey(hash)) ProcessorPrefabs.Add(hash, candidate);
            }

            // Buildable chests are found through the build-piece tables held by items. Wagon
            // containers, auto-destroying ones and any piece whose name contains "private" are
            // skipped.
            for (int itemIndex = 0; itemIndex < ObjectDB.instance.m_items.Count; itemIndex++)
            {
                GameObject item = ObjectDB.instance.m_items[itemIndex];
                if (item == null) continue;
                ItemDrop itemDrop = item.GetComponent<ItemDrop>();
                if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null) continue;
                PieceTable table = itemDrop.m_itemData.m_shared.m_buildPieces;
                if (table == null || table.m_pieces == null) continue;
                for (int pieceIndex = 0; pieceIndex < table.m_pieces.Count; pieceIndex++)
                {
                    GameObject piece = table.m_pieces[pieceIndex];
                    if (piece == null) continue;
                    Container candidate = piece.GetComponent<Container>();
                    if (candidate == null) candidate = piece.GetComponentInChildren<Container>();
                    if (candidate == null || candidate.m_wagon != null || candidate.m_autoDestroyEmpty) continue;

                    string name = piece.name == null ? "" : piece.name;
                    if (name.IndexOf("private", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                    int containerHash = name.GetStableHashCode();
                    if (!BuildableContainerPrefabs.ContainsKey(containerHash))
                    {
                        BuildableContainerPrefabs.Add(containerHash, candidate);
                    }
                }
            }

            // Both maps must be non-empty; otherwise the flag stays false and everything is
            // rebuilt on the next call.
            prefabMapsReady = ProcessorPrefabs.Count > 0 && BuildableContainerPrefabs.Count > 0;
            if (prefabMapsReady && !registryLogged)
            {
                registryLogged = true;
                Plugin plugin = Plugin.Instance;
                if (plugin != null)
                {
                    plugin.LogAutoProcessRegistry(ProcessorPrefabs.Count, BuildableContainerPrefabs.Count);
                }
            }
            return prefabMapsReady;
        }

        private static void LogWaitRateLimited(Plugin plugin, ZDO stationZdo, string reason)
        {
            if (plugin == null || stationZdo == null) return;
            float now = Time.realtimeSinceStartup;
            float last;
            // Each station logs a wait reason at most once per 10 s, so other reasons for the same
            // station are dropped inside that window.
            if (LastWaitLog.TryGetValue(stationZdo.m_uid, out last) && now - last < 10f) return;
            LastWaitLog[stationZdo.m_uid] = now;
            plugin.LogAutoProcessWait(stationZdo, reason);
        }

        private static ZNetView GetStationNetView(Smelter smelter)
        {
            if (smelter == null) return null;
            ZNetView view = null;
            try
            {
                view = smelter.GetComponent<ZNetView>();
                // Falls back to a ZNetView on a parent when the Smelter sits on a child object.
                if (view == null) view = smelter.GetComponentInParent<ZNetView>();
            }
            catch { }
            return view;
        }
    }
}
