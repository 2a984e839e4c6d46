/*
 * Gives each player a hidden chest inventory, the Rusty Backpack, that a configured emote opens
 * and that becomes its own tombstone on death; nothing runs while the Argus backpack plugin is
 * loaded. On a dedicated server, TickDedicated polls each ready peer into a DedicatedPlayerState
 * and finds or creates a persistent chest ZDO tagged with the player id. It keeps that ZDO under
 * the player and owned by the client, and it answers the client RPCs. Each of the three death
 * signals sets PendingDeathAt, and HandleDedicatedDeath later writes the client snapshot into a
 * tombstone. On a listen host, a real hidden chest GameObject follows the local player instead.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using SolvaVik.Backpacks;
using UnityEngine;

namespace SolvaVik.ServerQoL
{
    internal static class BackpackModule
    {
        /// <summary>
        /// ZDO field keys are stable hashes of fixed strings, so the same key matches across
        /// restarts and across machines. This boolean marks a ZDO as a backpack at all.
        /// </summary>
        private static readonly int MarkerKey = StringExtensionMethods.GetStableHashCode("RHSQOL_RustyBackpack");
        /// <summary>
        /// When BepInEx has loaded a plugin with this GUID, ActivationAllowed returns false and the
        /// whole module stays idle.
        /// </summary>
        internal const string ArgusBackpackGuid = "ArgusMagnus.ServersideQoL.Backpack";
        /// <summary>
        /// Long field holding the owning player id. FindDedicatedBackpackGlobal enumerates every
        /// ZDO that carries this key to recover backpacks that are not in the in-memory cache.
        /// </summary>
        private static readonly int PlayerKey = StringExtensionMethods.GetStableHashCode("RHSQOL_RustyBackpack_Player");
        /// <summary>
        /// Slot count last written at creation or resize. EnsureDedicatedBackpack compares it with
        /// GetDesiredSlots and only ever raises it.
        /// </summary>
        private static readonly int SlotsKey = StringExtensionMethods.GetStableHashCode("RHSQOL_RustyBackpack_Slots");
        /// <summary>
        /// Set on the backpack chosen as a player's one live backpack. During recovery a canonical
        /// candidate wins over any non-canonical one, whatever its item count.
        /// </summary>
        private static readonly int CanonicalKey = StringExtensionMethods.GetStableHashCode("RHSQOL_RustyBackpack_Canonical");
        /// <summary>
        /// Archived backpacks fail IsDedicatedBackpackFor, so they are no longer adopted, opened or
        /// destroyed by this module, yet they stay in the world with their contents.
        /// </summary>
        private static readonly int ArchivedKey = StringExtensionMethods.GetStableHashCode("RHSQOL_RustyBackpack_Archived");
        /// <summary>
        /// Sent from server to client with the backpack ZDOID to request that the client open it.
        /// </summary>
        internal const string ClientOpenRpc = "RHSQOL_BackpackOpen_v1";
        /// <summary>
        /// Sent from server to client with the backpack ZDOID so the client knows which object is
        /// its backpack. OpenDedicatedBackpack sends it before opening, and maintenance repeats it
        /// every five seconds.
        /// </summary>
        internal const string ClientAssignedRpc = "RHSQOL_BackpackAssigned_v2";
        /// <summary>
        /// Client-to-server request whose string payload is either "resolve" or "open|" followed by
        /// the configured emote.
        /// </summary>
        internal const string RequestRpc = "RHSQOL_BackpackRequest_v2";
        /// <summary>
        /// Client-to-server death report carrying the backpack id, its item bytes and a death
        /// location, read in that order by OnDeathSnapshot.
        /// </summary>
        internal const string DeathRpc = "RHSQOL_BackpackDeath_v2";
        /// <summary>
        /// Reused scan buffer for FindExistingBackpack. It is cleared before and after each scan so
        /// stale ZDOs are not kept between scans.
        /// </summary>
        private static readonly List<ZDO> SearchZdos = new List<ZDO>();
        /// <summary>
        /// Each of these global keys that is set counts as one defeated boss when GetDesiredSlots
        /// computes capacity.
        /// </summary>
        private static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking" };

        /// <summary>
        /// Listen-host state follows: the bound Container, its GameObject and its ZDO id for the
        /// local player only.
        /// </summary>
        private static Container backpack;
        private static GameObject backpackObject;
        private static ZDOID backpackId = ZDOID.None;
        /// <summary>
        /// Realtime at which a queued local open fires; -1 means nothing is queued.
        /// </summary>
        private static float openAt = -1f;
        /// <summary>
        /// Realtime before which TickLocal skips its once-per-second maintenance.
        /// </summary>
        private static float nextMaintenance;
        /// <summary>
        /// With lastWorldUid, detects a character or world change so the cached local backpack is
        /// dropped rather than reused for someone else.
        /// </summary>
        private static long lastPlayerId;
        private static long lastWorldUid;
        /// <summary>
        /// Limits the Argus conflict warning to one log line until Clear runs.
        /// </summary>
        private static bool argusWarningLogged;
        /// <summary>
        /// Throttles TickDedicated to one pass per 0.1 seconds of realtime.
        /// </summary>
        private static float nextDedicatedTick;
        /// <summary>
        /// Per-connection tracking keyed by peer uid. Entries whose peer was not seen in the latest
        /// pass are pruned at its end.
        /// </summary>
        private static readonly Dictionary<long, DedicatedPlayerState> DedicatedStates = new Dictionary<long, DedicatedPlayerState>();
        /// <summary>
        /// Peer uids that passed the readiness checks in the current TickDedicated pass. The set is
        /// rebuilt each pass and drives the pruning of DedicatedStates.
        /// </summary>
        private static readonly HashSet<long> SeenDedicatedPeers = new HashSet<long>();
        /// <summary>
        /// Player id to canonical backpack ZDOID cache. EnsureDedicatedBackpack consults it first,
        /// and OnDeathSnapshot rejects reports about any other backpack of that player.
        /// </summary>
        private static readonly Dictionary<long, ZDOID> CanonicalBackpacks = new Dictionary<long, ZDOID>();
        /// <summary>
        /// A player id is added on its first duplicate warning, so the warning is logged once per
        /// player until Clear runs.
        /// </summary>
        private static readonly HashSet<long> DuplicateWarnings = new HashSet<long>();
        /// <summary>
        /// Set by a failed global recovery scan. While it is true, EnsureDedicatedBackpack refuses
        /// to create a new backpack, so an unreadable save is not shadowed by a fresh empty one.
        /// </summary>
        private static bool globalLookupFailed;

        /// <summary>
        /// Resets cached references, timers, per-peer tracking, the canonical-id cache and the
        /// warning sets to their initial values, so nothing from an earlier session is carried into
        /// the next one.
        /// </summary>
        internal static void Clear()
        {
            backpack = null;
            backpackObject = null;
            backpackId = ZDOID.None;
            openAt = -1f;
            nextMaintenance = 0f;
            lastPlayerId = 0L;
            lastWorldUid = 0L;
            argusWarningLogged = false;
            nextDedicatedTick = 0f;
            DedicatedStates.Clear();
            CanonicalBackpacks.Clear();
            DuplicateWarnings.Clear();
            SeenDedicatedPeers.Clear();
            SearchZdos.Clear();
        }

        /// <summary>
        /// Needs ZRoutedRpc.instance to exist. The registered handlers receive the sender's peer
        /// uid, which they use to find the peer and its character.
        /// </summary>
        internal static void RegisterRpc()
        {
            ZRoutedRpc.instance.Register(RequestRpc, new Action<long, string>(OnClientRequest));
            ZRoutedRpc.instance.Register(DeathRpc, new Action<long, ZPackage>(OnDeathSnapshot));
        }

        /// <summary>
        /// Returns the tracking record for a peer. A fresh record is built when the peer has none
        /// or when its character now reports a different player id. The fresh record is seeded with
        /// the current emote id and dead flag, so an emote or death already present at that moment
        /// is not treated as a new event. CharacterId is refreshed on every call because the peer
        /// can change characters.
        /// </summary>
        private static DedicatedPlayerState StateFor(ZNetPeer peer, ZDO player)
        {
            long playerId = player.GetLong(ZDOVars.s_playerID, 0L);
            DedicatedPlayerState state;
            if (!DedicatedStates.TryGetValue(peer.m_uid, out state) || state.PlayerId != playerId)
            {
                state = new DedicatedPlayerState
                {
                    PeerId = peer.m_uid,
                    PlayerId = playerId,
                    CharacterId = peer.m_characterID,
                    LastEmoteId = player.GetInt(ZDOVars.s_emoteID, 0),
                    LastDead = player.GetBool(ZDOVars.s_dead, false)
                };
                DedicatedStates[peer.m_uid] = state;
            }

            state.CharacterId = peer.m_characterID;
            return state;
        }

        /// <summary>
        /// Server handler for client requests. The request is rejected unless the sender is ready,
        /// alive, has a player id, has no death pending and owns a backpack that
        /// EnsureDedicatedBackpack can provide. For an open request, one attempt is sent at once
        /// and six more follow from TickDedicated.
        /// </summary>
        private static void OnClientRequest(long sender, string request)
        {
            Plugin plugin = Plugin.Instance;
            if (!ActivationAllowed(plugin) || !Plugin.IsServer() ||
                ZDOMan.instance == null || ZNetScene.instance == null)
                return;

            ZNetPeer peer = OwnerAutomationBridge.FindPeer(sender);
            if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone())
                return;
            ZDO playerZdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (playerZdo == null || playerZdo.GetBool(ZDOVars.s_dead, false) ||
                playerZdo.GetLong(ZDOVars.s_playerID, 0L) == 0L)
                return;

            // Exact ordinal match. With the emote set to "wave", only the string "open|wave"
            // counts as an open request, and "resolve" only re-sends the assignment.
            bool open = request == "open|" + plugin.BackpackOpenEmoteValue;
            if (!open && request != "resolve")
                return;

            DedicatedPlayerState state = StateFor(peer, playerZdo);
            // A pending death blocks both assignment and opening, so the client cannot reopen a
            // backpack that is about to become a tombstone.
            if (state.PendingDeathAt >= 0f ||
                !EnsureDedicatedBackpack(state, playerZdo, plugin))
                return;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ClientAssignedRpc, state.BackpackId);
            if (open)
            {
                // Trace: OpenAt is now, so the next tick sends again and decrements to 5, then
                // sends at 0.35 second steps until the count reaches 0 and OpenAt returns to -1.
                state.OpenAttemptsRemaining = 6;
                state.OpenAt = Time.realtimeSinceStartup;
                OpenDedicatedBackpack(state, playerZdo, peer, plugin);
            }
        }

        /// <summary>
        /// Accepts the client's death-time inventory bytes for its backpack. These bytes become the
        /// tombstone contents, because the client owns the ZDO and the server copy may lag behind
        /// it. The report only schedules handling; death must still be confirmed within four
        /// seconds or the snapshot is discarded.
        /// </summary>
        private static void OnDeathSnapshot(long sender, ZPackage report)
        {
            Plugin plugin = Plugin.Instance;
            if (!ActivationAllowed(plugin) || !Plugin.IsServer() ||
                report == null || ZDOMan.instance == null)
                return;

            ZNetPeer peer = OwnerAutomationBridge.FindPeer(sender);
            if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone())
                return;
            ZDO playerZdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (playerZdo == null || playerZdo.GetLong(ZDOVars.s_playerID, 0L) == 0L)
                return;
            DedicatedPlayerState state = StateFor(peer, playerZdo);

            // The package fields must be read in the order the client wrote them: id, item bytes,
            // then the location block that BackpackDeathPlacement.Read consumes.
            ZDOID sentId = report.ReadZDOID();
            byte[] bytes = report.ReadByteArray();
            BackpackDeathLocation deathLocation;
            if (BackpackDeathPlacement.Read(report, peer.m_characterID,
                out deathLocation) == DeathLocationRead.Invalid)
            {
                plugin.LogBackpackWarning(
                    "DEATH invalid or stale character location report; original backpack kept intact.");
                return;
            }
            ZDO received = ZDOMan.instance.GetZDO(sentId);
            // 2097152 bytes is 2 MiB. A missing or larger payload, or an id that is not this
            // player's live backpack, is ignored without a log line.
            if (bytes == null || bytes.Length > 2097152 ||
                !IsDedicatedBackpackFor(received, state.PlayerId))
                return;
            ZDOID canonicalId;
            // When a canonical backpack is already cached, a report about any other ZDO is
            // rejected even if that ZDO is tagged for this player.
            if (CanonicalBackpacks.TryGetValue(state.PlayerId, out canonicalId) &&
                canonicalId != sentId)
                return;
            // Only the peer that currently owns the backpack ZDO may provide its contents.
            // Maintenance and open assign ownership to that peer.
            if (received.GetOwner() != sender)
                return;
            state.BackpackId = sentId;
            state.DeathSnapshotId = sentId;
            state.DeathSnapshot = bytes;
            state.DeathLocation = deathLocation;
            RememberDeathPoint(state, playerZdo);
            // The death counts as confirmed if the character ZDO already shows dead; otherwise
            // polling or NotifyDedicatedPlayerDeath must confirm it later.
            state.DeathConfirmed = state.DeathConfirmed || playerZdo.GetBool(ZDOVars.s_dead, false);
            // An existing schedule is kept, so a report that arrives after a detected death does
            // not push handling further back.
            if (state.PendingDeathAt < 0f)
                state.PendingDeathAt = Time.realtimeSinceStartup + 1.0f;
        }

        /// <summary>
        /// True when BepInEx's chainloader lists a plugin under the Argus backpack GUID.
        /// </summary>
        internal static bool ArgusBackpackPresent
        {
            get
            {
                return Chainloader.PluginInfos != null &&
                       Chainloader.PluginInfos.ContainsKey(ArgusBackpackGuid);
            }
        }

        /// <summary>
        /// Gate for every public entry point: it requires a plugin instance with the backpack
        /// setting enabled and the Argus plugin absent. The conflict warning is logged on the first
        /// blocked call only.
        /// </summary>
        internal static bool ActivationAllowed(Plugin plugin)
        {
            if (plugin == null || !plugin.BackpackEnabledValue)
                return false;
            if (ArgusBackpackPresent)
            {
                if (!argusWarningLogged)
                {
                    argusWarningLogged = true;
                    plugin.LogBackpackWarning("ArgusMagnus.ServersideQoL.Backpack is still loaded. Rusty Backpack is blocked to prevent two backpack systems from touching player storage. Remove the Argus Backpack add-on before using Rusty Backpack.");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Entry point for the periodic update. It does nothing on clients, runs the per-peer logic
        /// on a dedicated server, and on a listen host serves only the local player. Each branch
        /// applies its own throttle.
        /// </summary>
        internal static void Tick()
        {
            Plugin plugin = Plugin.Instance;
            if (!ActivationAllowed(plugin))
                return;

            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            if (ZNet.instance.IsDedicated())
            {
                TickDedicated(plugin);
                return;
            }

            TickLocal(plugin);
        }

        /// <summary>
        /// The queued open is checked every call, before the one-second throttle, so the 0.15
        /// second emote delay from QueueLocalOpen is honoured closely.
        /// </summary>
        private static void TickLocal(Plugin plugin)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZDOMan.instance == null ||
                ZNetScene.instance == null || ZoneSystem.instance == null)
                return;

            if (openAt >= 0.0f && Time.realtimeSinceStartup >= openAt)
            {
                openAt = -1.0f;
                OpenBackpackNow(player, plugin);
            }

            if (Time.realtimeSinceStartup < nextMaintenance)
                return;
            nextMaintenance = Time.realtimeSinceStartup + 1.0f;

            long playerId = player.GetPlayerID();
            long worldUid = ZNet.instance.GetWorldUID();
            // A different character or world makes the cached object refer to the wrong backpack.
            // Only the references are dropped here; EnsureBackpack rebinds on the next open.
            if (playerId != lastPlayerId || worldUid != lastWorldUid)
            {
                ForgetRuntimeReference();
                lastPlayerId = playerId;
                lastWorldUid = worldUid;
            }

            // Position and capacity are kept up to date only after a backpack has been bound by an
            // open.
            if (backpackObject != null)
            {
                FollowPlayer(player);
                EnsureCapacity(player, plugin);
            }
        }

        /// <summary>
        /// Dedicated-server loop, run at most every 0.1 seconds. For each ready peer it detects the
        /// open emote and death by comparing with the last seen values. It then resolves any
        /// pending death, retries opens and runs one-second maintenance. Afterwards it drops
        /// tracking for peers that no longer appear.
        /// </summary>
        private static void TickDedicated(Plugin plugin)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null ||
                ZoneSystem.instance == null || ZRoutedRpc.instance == null)
                return;

            float now = Time.realtimeSinceStartup;
            if (now < nextDedicatedTick)
                return;
            nextDedicatedTick = now + 0.1f;

            // The peer list is copied so the loop works on a fixed snapshot while the handlers it
            // calls send RPCs and ZDOs.
            IList<ZNetPeer> peers = new List<ZNetPeer>(ZNet.instance.GetPeers());
            SeenDedicatedPeers.Clear();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer peer = peers[i];
                if (peer == null || !peer.IsReady() || peer.m_uid == 0L ||
                    peer.m_characterID.IsNone())
                    continue;

                ZDO playerZdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (playerZdo == null || !playerZdo.IsValid() ||
                    playerZdo.GetLong(ZDOVars.s_playerID, 0L) == 0L)
                    continue;

                SeenDedicatedPeers.Add(peer.m_uid);
                DedicatedPlayerState state = StateFor(peer, playerZdo);

                bool dead = playerZdo.GetBool(ZDOVars.s_dead, false);
                int emoteId = playerZdo.GetInt(ZDOVars.s_emoteID, 0);
                // An emote is detected by a change of the emote id, not by the emote name alone. A
                // changed id is checked once, and the same id is not acted on again.
                if (emoteId != state.LastEmoteId)
                {
                    state.LastEmoteId = emoteId;
                    string emote = playerZdo.GetString(ZDOVars.s_emote, string.Empty);
                    // The emote name is compared case-insensitively, and the open is refused while
                    // the player is dead or a death is pending.
                    if (!dead && state.PendingDeathAt < 0f &&
                        string.Equals(emote, plugin.BackpackOpenEmoteValue,
                                      StringComparison.OrdinalIgnoreCase) &&
                        EnsureDedicatedBackpack(state, playerZdo, plugin))
                    {
                        // The first attempt waits 0.25 seconds, while the force-send below gives
                        // the client the backpack ZDO before the open RPC arrives.
                        state.OpenAttemptsRemaining = 6;
                        state.OpenAt = now + 0.25f;
                        ZDO backpackZdo = ZDOMan.instance.GetZDO(state.BackpackId);
                        if (backpackZdo != null)
                            ZDOMan.instance.ForceSendZDO(peer.m_uid, backpackZdo.m_uid);
                    }
                }

                // Only the alive-to-dead transition counts, so a player who stays dead does not
                // reschedule death handling on every tick.
                if (dead && !state.LastDead)
                {
                    state.DeathConfirmed = true;
                    RememberDeathPoint(state, playerZdo);
                    if (state.PendingDeathAt < 0f)
                        state.PendingDeathAt = now + 1.0f;
                }
                state.LastDead = dead;

                // Handling runs once the one-second delay has passed and the death is confirmed;
                // afterwards all death fields are reset so the next death starts clean.
                if (state.PendingDeathAt >= 0f)
                {
                    if (now >= state.PendingDeathAt && state.DeathConfirmed)
                    {
                        HandleDedicatedDeath(state, playerZdo, peer, plugin);
                        state.PendingDeathAt = -1f;
                        state.DeathSnapshot = null;
                        state.DeathSnapshotId = ZDOID.None;
                        state.DeathConfirmed = false;
                        state.HasDeathPoint = false;
                        state.DeathLocation = null;
                    }
                    else
                    {
                        // An unconfirmed or early schedule skips this peer's remaining work,
                        // including open retries and maintenance. It is dropped three seconds
                        // after the scheduled time, which is four seconds after a snapshot
                        // arrived.
                        if (now < state.PendingDeathAt + 3.0f)
                            continue;
                        state.PendingDeathAt = -1f;
                        state.DeathSnapshot = null;
                        state.DeathSnapshotId = ZDOID.None;
                        state.DeathConfirmed = false;
                        state.HasDeathPoint = false;
                        state.DeathLocation = null;
                    }
                }

                // A dead player gets no opens and no maintenance, so the backpack is not moved to
                // the body or reassigned before death handling.
                if (dead)
                {
                    state.OpenAt = -1f;
                    state.OpenAttemptsRemaining = 0;
                    continue;
                }

                // Retry trace: with six attempts, the sends happen at OpenAt, then at 0.35, 0.70,
                // 1.05, 1.40 and 1.75 seconds after it; after the sixth the count is 0 and OpenAt
                // becomes -1.
                if (state.OpenAt >= 0f && now >= state.OpenAt)
                {
                    OpenDedicatedBackpack(state, playerZdo, peer, plugin);
                    state.OpenAttemptsRemaining--;
                    state.OpenAt = state.OpenAttemptsRemaining > 0 ? now + 0.35f : -1f;
                }

                // Maintenance is throttled per peer to once a second, separately from the 0.1
                // second tick.
                if (now >= state.NextMaintenance)
                {
                    state.NextMaintenance = now + 1.0f;
                    MaintainDedicatedBackpack(state, playerZdo, peer, plugin);
                }
            }

            // Drop tracking state for peers that are no longer connected.
            if (DedicatedStates.Count > SeenDedicatedPeers.Count)
            {
                // Keys are collected first and removed afterwards, because removing from a
                // Dictionary while enumerating it throws.
                List<long> departedPeers = null;
                foreach (KeyValuePair<long, DedicatedPlayerState> entry in DedicatedStates)
                {
                    if (!SeenDedicatedPeers.Contains(entry.Key))
                    {
                        if (departedPeers == null)
                            departedPeers = new List<long>();
                        departedPeers.Add(entry.Key);
                    }
                }
                if (departedPeers != null)
                {
                    for (int i = 0; i < departedPeers.Count; i++)
                        DedicatedStates.Remove(departedPeers[i]);
                }
            }
        }

        /// <summary>
        /// Per-connection record used only by the dedicated path. Fields with a -1 or None value
        /// mean the matching action is not scheduled or not known.
        /// </summary>
        private sealed class DedicatedPlayerState
        {
            /// <summary>
            /// Network uid of the connection, used to address RPCs and ZDO sends and to assign
            /// ownership.
            /// </summary>
            internal long PeerId;
            /// <summary>
            /// Persistent player id read from the character ZDO. Backpacks, the canonical cache and
            /// tombstone ownership are keyed by it.
            /// </summary>
            internal long PlayerId;
            /// <summary>
            /// Character ZDO id, used by NotifyDedicatedPlayerDeath to match a dying Player to its
            /// record.
            /// </summary>
            internal ZDOID CharacterId = ZDOID.None;
            /// <summary>
            /// Backpack ZDO currently used for this player. It is overwritten from the canonical
            /// cache on each ensure and cleared after a death.
            /// </summary>
            internal ZDOID BackpackId = ZDOID.None;
            /// <summary>
            /// int.MinValue differs from any real emote id, but StateFor seeds the actual value
            /// when it creates a record.
            /// </summary>
            internal int LastEmoteId = int.MinValue;
            internal bool LastDead;
            /// <summary>
            /// Realtime of the next open attempt, or -1 when none is pending.
            /// </summary>
            internal float OpenAt = -1f;
            internal int OpenAttemptsRemaining;
            /// <summary>
            /// Zero lets maintenance run on the first tick after the record is created.
            /// </summary>
            internal float NextMaintenance;
            /// <summary>
            /// Realtime after which a confirmed death is processed, or -1 when no death is pending.
            /// </summary>
            internal float PendingDeathAt = -1f;
            /// <summary>
            /// Item bytes reported by the client at death. The tombstone is built only from these
            /// bytes.
            /// </summary>
            internal byte[] DeathSnapshot;
            /// <summary>
            /// ZDO the snapshot belongs to. HandleDedicatedDeath refuses to act when it differs
            /// from the backpack it resolves.
            /// </summary>
            internal ZDOID DeathSnapshotId = ZDOID.None;
            /// <summary>
            /// Realtime before which maintenance does not repeat the assignment RPC and force-send,
            /// giving a five-second period.
            /// </summary>
            internal float NextAssigned;
            /// <summary>
            /// Set by an observed dead flag or a death notification; without it a pending death
            /// expires without action.
            /// </summary>
            internal bool DeathConfirmed;
            internal bool HasDeathPoint;
            /// <summary>
            /// Server-side position one unit above the character at the first death signal. It is
            /// passed to BackpackDeathPlacement.Resolve along with the client-reported location.
            /// </summary>
            internal Vector3 DeathPoint;
            internal BackpackDeathLocation DeathLocation;
        }

        /// <summary>
        /// Makes sure state.BackpackId names a live backpack for this player and returns whether it
        /// does. It tries, in order, the cached or current id, a global scan of saved ZDOs, and
        /// only then the creation of a new one. A live backpack below the desired slot count is
        /// grown in place first.
        /// </summary>
        private static bool EnsureDedicatedBackpack(DedicatedPlayerState state,
            ZDO playerZdo, Plugin plugin)
        {
            // Durable identity is the only uniqueness authority. Never adopt a
            // nearby container by proximity or by container capacity.
            ZDOID canonicalId;
            if (CanonicalBackpacks.TryGetValue(state.PlayerId, out canonicalId))
                state.BackpackId = canonicalId;
            ZDO zdo = state.BackpackId.IsNone() ? null : ZDOMan.instance.GetZDO(state.BackpackId);
            // A valid ZDO under the remembered id that is not this player's live backpack, for
            // example an archived one, stops the call. No search or creation takes place.
            if (zdo != null && zdo.IsValid() && !IsDedicatedBackpackFor(zdo, state.PlayerId))
                return false;

            if (IsDedicatedBackpackFor(zdo, state.PlayerId))
            {
                int desiredSlotsForLiveState = GetDesiredSlots(plugin);
                // Growth only: a stored count at or above the desired value is left alone, so
                // lowering the configuration never shrinks storage.
                if (zdo.GetInt(SlotsKey, 0) < desiredSlotsForLiveState)
                    zdo = ResizeDedicatedBackpack(state, playerZdo, zdo, desiredSlotsForLiveState, plugin);
                return zdo != null;
            }

            // No usable id is known, so saved backpacks are searched. A hit becomes the canonical
            // id in both the state and the cache.
            zdo = FindDedicatedBackpackGlobal(state.PlayerId, plugin);
            if (zdo != null)
            {
                state.BackpackId = zdo.m_uid;
                CanonicalBackpacks[state.PlayerId] = zdo.m_uid;
                int desiredSlotsForFoundState = GetDesiredSlots(plugin);
                if (zdo.GetInt(SlotsKey, 0) < desiredSlotsForFoundState)
                    zdo = ResizeDedicatedBackpack(state, playerZdo, zdo, desiredSlotsForFoundState, plugin);
                return zdo != null;
            }

            // A failed scan means saved storage may exist but could not be read, so nothing is
            // created.
            if (globalLookupFailed)
                return false;

            int desiredSlots = GetDesiredSlots(plugin);
            // The new chest sits 0.6 units below the player and starts empty, owned by the
            // player's peer.
            ZDO created = CreateDedicatedBackpackZdo(
                playerZdo.GetPosition() + Vector3.down * 0.6f,
                state.PeerId,
                state.PlayerId,
                desiredSlots,
                null,
                plugin);
            if (created == null)
                return false;

            state.BackpackId = created.m_uid;
            CanonicalBackpacks[state.PlayerId] = created.m_uid;
            if (plugin.VerboseLoggingValue)
                plugin.LogBackpackInfo(
                    "CREATED dedicated backpack zdo=" + created.m_uid +
                    " slots=" + desiredSlots + " playerId=" + state.PlayerId + ".");
            return true;
        }

        /// <summary>
        /// A backpack counts as this player's live one only when it is valid, carries the marker,
        /// is not archived and stores exactly this player id. A null ZDO gives false.
        /// </summary>
        private static bool IsDedicatedBackpackFor(ZDO zdo, long playerId)
        {
            return zdo != null && zdo.IsValid() &&
                   zdo.GetBool(MarkerKey, false) &&
                   !zdo.GetBool(ArchivedKey, false) &&
                   zdo.GetLong(PlayerKey, 0L) == playerId;
        }

        /// <summary>
        /// Scans every ZDO with a PlayerKey long and returns the best live backpack for the player.
        /// The others are archived rather than deleted. A candidate whose items cannot be loaded
        /// aborts the whole scan, and globalLookupFailed is then set so no replacement is created.
        /// </summary>
        private static ZDO FindDedicatedBackpackGlobal(long playerId, Plugin plugin)
        {
            // Cleared at the start so a later successful scan lifts the block left by an earlier
            // failure.
            globalLookupFailed = false;
            try
            {
                var ids = new List<ZDOID>(ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.Long, PlayerKey));
                ZDO chosen = null;
                int chosenUsedSlots = -1;
                int duplicates = 0;
                bool chosenIsCanonical = false;
                var duplicateCandidates = new List<ZDO>();
                for (int i = 0; i < ids.Count; i++)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(ids[i]);
                    if (!IsDedicatedBackpackFor(zdo, playerId))
                        continue;
                    duplicates++;
                    duplicateCandidates.Add(zdo);
                    // A missing slot count falls back to the configured initial slots, with at
                    // least one slot. It only sizes the temporary inventory used for counting.
                    int slots = Math.Max(1, zdo.GetInt(SlotsKey, plugin.BackpackInitialSlotsValue));
                    int width, height;
                    GetStoredInventorySize(zdo, slots, out width, out height);
                    int usedSlots = 0;
                    try
                    {
                        Inventory storedInventory =
                            LoadInventoryFromZdo(zdo, width, height);
                        if (storedInventory != null)
                            usedSlots = storedInventory.NrOfItems();
                    }
                    catch (Exception exception)
                    {
                        // The load error is rethrown so the outer catch abandons the whole scan
                        // rather than choosing a backpack from partial information.
                        throw new InvalidOperationException(
                            "Could not read saved backpack " + zdo.m_uid +
                            "; recovery must not create or archive storage.", exception);
                    }
                    bool candidateCanonical = zdo.GetBool(CanonicalKey, false);
                    // Ranking: a canonical flag beats none; with equal flags more item stacks win;
                    // a tie on stacks goes to the ordinally smaller id string. Example: canonical
                    // with 0 stacks beats non-canonical with 10, and between two non-canonical
                    // ones with 3 stacks each the lower id wins.
                    if (chosen == null ||
                        (candidateCanonical && !chosenIsCanonical) ||
                        (candidateCanonical == chosenIsCanonical &&
                         (usedSlots > chosenUsedSlots ||
                          (usedSlots == chosenUsedSlots &&
                           string.CompareOrdinal(zdo.m_uid.ToString(),
                                                 chosen.m_uid.ToString()) < 0))))
                    {
                        chosen = zdo;
                        chosenUsedSlots = usedSlots;
                        chosenIsCanonical = candidateCanonical;
                    }
                }
                if (chosen != null)
                {
                    // Source selection is only for this recovery. Storage is never merged,
                    // copied, moved, overwritten, or destroyed during identity repair.
                    chosen.Set(CanonicalKey, true);
                    // Each losing candidate loses the canonical flag and gains the archived flag,
                    // so IsDedicatedBackpackFor and later scans pass it over while its contents
                    // stay saved.
                    foreach (ZDO candidate in duplicateCandidates)
                    {
                        if (candidate.m_uid == chosen.m_uid)
                            continue;
                        candidate.Set(CanonicalKey, false);
                        candidate.Set(ArchivedKey, true);
                    }
                }
                // The count includes the chosen backpack, so the warning needs at least two
                // matches and appears once per player.
                if (duplicates > 1 && DuplicateWarnings.Add(playerId))
                    plugin.LogBackpackWarning(
                        "Found " + duplicates + " persistent Rusty Backpack ZDOs for playerId=" +
                        playerId + ". The canonical-backpack recovery path preserves every other " +
                        "saved object and its contents.");
                if (chosen != null && plugin.VerboseLoggingValue)
                    plugin.LogBackpackInfo(
                        "RECOVERED global dedicated backpack zdo=" + chosen.m_uid +
                        " playerId=" + playerId + " itemStacks=" + chosenUsedSlots + ".");
                return chosen;
            }
            catch (Exception exception)
            {
                // Any failure, including an unreadable candidate, leaves the flag set until the
                // next scan and returns null.
                globalLookupFailed = true;
                plugin.LogBackpackWarning(
                    "Global backpack recovery failed for playerId=" + playerId + ": " +
                    exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds a backpack directly as a ZDO from a vanilla chest prefab, without instantiating a
        /// GameObject on the server. It tags the ZDO as canonical for the player, hands ownership
        /// to the player's peer and pushes it to that peer. It returns null when no prefab is found
        /// or the ZDO cannot be made.
        /// </summary>
        private static ZDO CreateDedicatedBackpackZdo(Vector3 position, long peerId,
            long playerId, int slots, byte[] inventoryBytes, Plugin plugin)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("piece_chest_private");
            if (prefab == null)
                prefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
            if (prefab == null)
            {
                plugin.LogBackpackError(
                    "Could not find a vanilla chest prefab to host the dedicated Rusty backpack.");
                return null;
            }

            int width;
            int height;
            // Width and height come from the shared rule for the slot count and are stored in the
            // container fields below.
            ServerQoLRules.GetBackpackInventorySize(slots, out width, out height);

            int prefabHash = StringExtensionMethods.GetStableHashCode(prefab.name);
            ZDO zdo = ZDOMan.instance.CreateNewZDO(position, prefabHash);
            if (zdo == null)
                return null;

            zdo.SetPrefab(prefabHash);
            zdo.SetRotation(Quaternion.identity);
            // Persistent keeps the backpack in the world save when no client is nearby.
            zdo.Persistent = true;
            ZNetView view = prefab.GetComponent<ZNetView>();
            // The network object type is copied from the prefab's ZNetView when it has one, so the
            // ZDO matches the prefab it is created from.
            if (view != null)
                zdo.SetType(view.m_type);
            zdo.SetDistant(true);
            zdo.Set(MarkerKey, true);
            zdo.Set(CanonicalKey, true);
            zdo.Set(PlayerKey, playerId);
            zdo.Set(SlotsKey, slots, false);
            // Marking default items as already added leaves the chest without its prefab's default
            // contents.
            zdo.Set(ZDOVars.s_addedDefaultItems, true);

            SetContainerCustomFields(zdo, width, height, "Rusty Backpack");
            // Optional starting contents; with null or empty bytes the backpack starts with no
            // stored items.
            if (inventoryBytes != null && inventoryBytes.Length != 0)
                zdo.Set(ZDOVars.s_items, inventoryBytes);

            // The client becomes owner so its inventory edits are authoritative. OnDeathSnapshot
            // depends on this when it checks the sender against the owner.
            zdo.SetOwner(peerId);
            ZDOMan.instance.ForceSendZDO(peerId, zdo.m_uid);
            return zdo;
        }

        /// <summary>
        /// Stores the container size, name and behaviour flags as string-keyed ZDO values named
        /// after component fields, and blocks removal of the piece. GetStoredInventorySize and
        /// ResizeDedicatedBackpack read the width and height back from these same keys.
        /// </summary>
        private static void SetContainerCustomFields(ZDO zdo, int width, int height, string name)
        {
            zdo.Set("HasFields", true);
            zdo.Set("HasFieldsContainer", true);
            zdo.Set("Container.m_width", width);
            zdo.Set("Container.m_height", height);
            zdo.Set("Container.m_name", name);
            zdo.Set("Container.m_checkGuardStone", false);
            zdo.Set("Container.m_autoDestroyEmpty", false);

            zdo.Set("HasFieldsPiece", true);
            zdo.Set("Piece.m_canBeRemoved", false);
        }

        /// <summary>
        /// Grows a backpack in place by adding rows without touching its items, and returns the
        /// same ZDO. Width is kept, falling back to 8 and at least 1. Height becomes the larger of
        /// the stored height and the ceiling of slots over width. Example: width 8, height 2, 20
        /// desired slots gives (20+7)/8 = 3 rows, so 24 cells.
        /// </summary>
        private static ZDO ResizeDedicatedBackpack(DedicatedPlayerState state, ZDO playerZdo,
            ZDO oldZdo, int desiredSlots, Plugin plugin)
        {
            int width = Math.Max(1, oldZdo.GetInt("Container.m_width", 8));
            int height = Math.Max(oldZdo.GetInt("Container.m_height", 1), (desiredSlots + width - 1) / width);
            oldZdo.Set(SlotsKey, desiredSlots, false);
            SetContainerCustomFields(oldZdo, width, height, "Rusty Backpack");
            // The owning client is sent the updated fields right away instead of waiting for
            // normal sync.
            ZDOMan.instance.ForceSendZDO(state.PeerId, oldZdo.m_uid);
            return oldZdo;
        }

        /// <summary>
        /// Once a second per peer this keeps the backpack live and sized, and keeps it within 1.5
        /// units of the spot 0.6 below the player. It also keeps the backpack owned by the peer and
        /// reminds the client of the assignment every five seconds.
        /// </summary>
        private static void MaintainDedicatedBackpack(DedicatedPlayerState state,
            ZDO playerZdo, ZNetPeer peer, Plugin plugin)
        {
            if (!EnsureDedicatedBackpack(state, playerZdo, plugin))
                return;

            ZDO zdo = ZDOMan.instance.GetZDO(state.BackpackId);
            if (zdo == null)
                return;

            zdo.SetDistant(true);
            Vector3 target = playerZdo.GetPosition() + Vector3.down * 0.6f;
            // 2.25 is 1.5 squared, so the backpack is moved only when it drifts more than 1.5
            // units from its target, avoiding a move and send every second.
            if ((zdo.GetPosition() - target).sqrMagnitude > 2.25f)
                MoveDedicatedZdo(zdo, target, peer.m_uid);
            // Ownership is reasserted because the client must remain owner for its snapshot to be
            // accepted at death.
            if (zdo.GetOwner() != peer.m_uid)
                zdo.SetOwner(peer.m_uid);
            if (Time.realtimeSinceStartup >= state.NextAssigned)
            {
                state.NextAssigned = Time.realtimeSinceStartup + 5f;
                ZDOMan.instance.ForceSendZDO(peer.m_uid, zdo.m_uid);
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, ClientAssignedRpc, zdo.m_uid);
            }
        }

        /// <summary>
        /// Repositions the ZDO and pushes it to the given peer at once.
        /// </summary>
        private static void MoveDedicatedZdo(ZDO zdo, Vector3 position, long peerId)
        {
            zdo.SetPosition(position);
            ZDOMan.instance.ForceSendZDO(peerId, zdo.m_uid);
        }

        /// <summary>
        /// Moves the backpack under the player unconditionally, makes the peer its owner and sends
        /// the ZDO. It then sends ClientOpenRpc with the id. Callers repeat it on a schedule, and
        /// each call repeats the ensure step.
        /// </summary>
        private static void OpenDedicatedBackpack(DedicatedPlayerState state, ZDO playerZdo,
            ZNetPeer peer, Plugin plugin)
        {
            if (!EnsureDedicatedBackpack(state, playerZdo, plugin))
                return;

            ZDO zdo = ZDOMan.instance.GetZDO(state.BackpackId);
            if (zdo == null)
                return;

            zdo.SetDistant(true);
            if (zdo.GetOwner() != peer.m_uid)
                zdo.SetOwner(peer.m_uid);
            MoveDedicatedZdo(zdo, playerZdo.GetPosition() + Vector3.down * 0.6f, peer.m_uid);
            ZDOMan.instance.ForceSendZDO(peer.m_uid, zdo.m_uid);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, ClientOpenRpc, zdo.m_uid);
            if (plugin.VerboseLoggingValue)
                plugin.LogBackpackInfo(
                    "OPEN-SENT dedicated backpack zdo=" + zdo.m_uid + " player=" + peer.m_playerName +
                    " attemptsLeft=" + state.OpenAttemptsRemaining + ".");
        }

        /// <summary>
        /// Starts from the size the shared rule gives for the slot count, then lets the stored
        /// container fields override it; each dimension is at least 1.
        /// </summary>
        private static void GetStoredInventorySize(ZDO zdo, int slots, out int width, out int height)
        {
            ServerQoLRules.GetBackpackInventorySize(slots, out width, out height);
            width = Math.Max(1, zdo.GetInt("Container.m_width", width));
            height = Math.Max(1, zdo.GetInt("Container.m_height", height));
        }

        /// <summary>
        /// Returns a new inventory of the given size, filled from the ZDO's item bytes when there
        /// are any and otherwise empty.
        /// </summary>
        private static Inventory LoadInventoryFromZdo(ZDO zdo, int width, int height)
        {
            var inventory = new Inventory("Rusty Backpack", null, width, height);
            byte[] bytes = zdo.GetByteArray(ZDOVars.s_items, null);
            if (bytes != null && bytes.Length != 0)
            {
                var package = new ZPackage();
                package.Load(bytes);
                inventory.Load(package);
            }
            return inventory;
        }

        /// <summary>
        /// Serialises an inventory into the byte layout that LoadInventoryFromZdo and the item
        /// field read back.
        /// </summary>
        private static byte[] SaveInventoryBytes(Inventory inventory)
        {
            var package = new ZPackage();
            inventory.Save(package);
            return package.GetArray();
        }

        /// <summary>
        /// Turns a confirmed death into a tombstone holding the client snapshot, then destroys the
        /// backpack so the next ensure creates a new empty one. It keeps the backpack when the
        /// snapshot is missing or stale, the prefab is absent, the position is not finite, or the
        /// tombstone does not verify.
        /// </summary>
        private static void HandleDedicatedDeath(DedicatedPlayerState state,
            ZDO playerZdo, ZNetPeer peer, Plugin plugin)
        {
            ZDO zdo = state.BackpackId.IsNone() ? null : ZDOMan.instance.GetZDO(state.BackpackId);
            // The remembered id may have been cleared or archived, so a global scan is tried
            // before giving up.
            if (!IsDedicatedBackpackFor(zdo, state.PlayerId))
                zdo = FindDedicatedBackpackGlobal(state.PlayerId, plugin);
            if (zdo == null)
                return;

            // A missing snapshot, or one taken from another ZDO, could hold stale contents, so the
            // backpack is left unchanged.
            if (state.DeathSnapshot == null || state.DeathSnapshotId != zdo.m_uid)
            {
                plugin.LogBackpackWarning(
                    "DEATH owner snapshot unavailable for " + peer.m_playerName +
                    "; keeping the original backpack intact rather than destroying a possibly stale inventory.");
                return;
            }

            // Slots and stored fields decide the inventory size, so a snapshot from a grown
            // backpack fits without losing items.
            int slots = Math.Max(1, zdo.GetInt(SlotsKey, plugin.BackpackInitialSlotsValue));
            int width, height;
            GetStoredInventorySize(zdo, slots, out width, out height);
            Inventory inventory;
            if (state.DeathSnapshot != null &&
                state.DeathSnapshotId == zdo.m_uid)
            {
                inventory = new Inventory("Rusty Backpack", null, width, height);
                var package = new ZPackage();
                package.Load(state.DeathSnapshot);
                inventory.Load(package);
            }
            else
            {
                inventory = LoadInventoryFromZdo(zdo, width, height);
            }
            // An empty snapshot needs no tombstone; the backpack is destroyed and forgotten so the
            // player respawns with a fresh one.
            if (inventory == null || inventory.NrOfItems() == 0)
            {
                if (plugin.VerboseLoggingValue)
                    plugin.LogBackpackInfo("DEATH backpack empty for " + peer.m_playerName +
                                           "; no Rusty Backpack tombstone needed.");
                // An acknowledged owner snapshot is authoritative for the death. If the
                // backpack is empty, clear the stored backpack.
                if (inventory != null)
                {
                    DestroyDedicatedZdo(zdo);
                    CanonicalBackpacks.Remove(state.PlayerId);
                    state.BackpackId = ZDOID.None;
                }
                return;
            }

            GameObject tombstonePrefab = ZNetScene.instance.GetPrefab("Player_tombstone");
            if (tombstonePrefab == null)
            {
                plugin.LogBackpackError(
                    "Player_tombstone prefab missing; keeping Rusty Backpack intact after death.");
                return;
            }

            int tombstonePrefabHash = StringExtensionMethods.GetStableHashCode(tombstonePrefab.name);
            // The client-reported inventory grave, when given, is looked up so the placement can
            // anchor the backpack tombstone relative to it.
            ZDO inventoryGraveZdo = state.DeathLocation == null || state.DeathLocation.GraveId.IsNone() ?
                null : ZDOMan.instance.GetZDO(state.DeathLocation.GraveId);
            ZDOID inventoryGraveId;
            Vector3 backpackGravePosition = BackpackDeathPlacement.Resolve(
                state.DeathLocation, state.DeathPoint, inventoryGraveZdo, state.PlayerId,
                out inventoryGraveId);
            // A non-finite position would place the tombstone nowhere useful, so the backpack is
            // kept.
            if (!BackpackDeathPlacement.Finite(backpackGravePosition))
            {
                plugin.LogBackpackError("Death location invalid; original backpack kept intact.");
                return;
            }

            ZDO backpackGraveZdo = ZDOMan.instance.CreateNewZDO(
                backpackGravePosition, tombstonePrefabHash);
            if (backpackGraveZdo == null)
                return;

            backpackGraveZdo.SetPrefab(tombstonePrefabHash);
            backpackGraveZdo.SetRotation(Quaternion.identity);
            backpackGraveZdo.Persistent = true;
            ZNetView tombstoneView = tombstonePrefab.GetComponent<ZNetView>();
            if (tombstoneView != null)
            {
                backpackGraveZdo.SetType(tombstoneView.m_type);
                // Type and distant flag come from the vanilla tombstone prefab when it has a
                // ZNetView.
                backpackGraveZdo.SetDistant(tombstoneView.m_distant);
            }
            backpackGraveZdo.Set(ZDOVars.s_addedDefaultItems, true);
            backpackGraveZdo.Set("RHSQOL_RustyBackpack_Grave", true);
            // The inventory grave id chosen by Resolve is stored under the placement anchor key,
            // but only when one was chosen.
            if (!inventoryGraveId.IsNone())
                backpackGraveZdo.Set(BackpackDeathPlacement.AnchorKey,
                    inventoryGraveId);
            // Owner fields carry the player id and a name with the suffix, so this tombstone reads
            // differently from the regular inventory grave.
            backpackGraveZdo.Set(ZDOVars.s_owner, state.PlayerId);
            backpackGraveZdo.Set(ZDOVars.s_ownerName,
                peer.m_playerName + " - Rusty Backpack");
            SetContainerCustomFields(backpackGraveZdo, width, height,
                peer.m_playerName + " - Rusty Backpack");
            backpackGraveZdo.Set(ZDOVars.s_items, SaveInventoryBytes(inventory));
            // The tombstone goes to the dead player's peer and is pushed to it at once.
            backpackGraveZdo.SetOwner(peer.m_uid);
            ZDOMan.instance.ForceSendZDO(peer.m_uid, backpackGraveZdo.m_uid);

            // Destroy the old object only after the grave contains an identical item count.
            if (LoadInventoryFromZdo(backpackGraveZdo, width, height).NrOfItems() !=
                inventory.NrOfItems())
            {
                DestroyDedicatedZdo(backpackGraveZdo);
                plugin.LogBackpackError("Death grave verification failed; original backpack kept intact.");
                return;
            }
            // Only after the item count check passes is the backpack destroyed and its id dropped
            // from the cache and state. A queued open is also cancelled.
            DestroyDedicatedZdo(zdo);
            CanonicalBackpacks.Remove(state.PlayerId);
            state.BackpackId = ZDOID.None;
            state.OpenAt = -1f;
            plugin.LogBackpackInfo("DEATH dropped Rusty Backpack tombstone for " +
                                   peer.m_playerName + " with " + inventory.NrOfItems() +
                                   " item stack(s). inventoryGrave=" + inventoryGraveId +
                                   " position=" + backpackGravePosition + ".");
        }

        /// <summary>
        /// Only the first call after a reset records a point. Later signals for the same death keep
        /// it until the death fields are cleared.
        /// </summary>
        private static void RememberDeathPoint(DedicatedPlayerState state, ZDO player)
        {
            if (state.HasDeathPoint)
                return;
            state.DeathPoint = player.GetPosition() + Vector3.up;
            state.HasDeathPoint = true;
        }

        /// <summary>
        /// Claims ownership for this session first, because the backpack is normally owned by the
        /// client and the server then deletes it as owner.
        /// </summary>
        private static void DestroyDedicatedZdo(ZDO zdo)
        {
            if (zdo == null)
                return;
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        /// <summary>
        /// Death hook for a dedicated server that receives the dying Player. It finds the tracking
        /// record by character id or player id and the peer by uid or character id. When the peer
        /// is known but untracked it creates a record already marked dead, and then it confirms the
        /// death and schedules handling one second later.
        /// </summary>
        internal static void NotifyDedicatedPlayerDeath(Player player)
        {
            Plugin plugin = Plugin.Instance;
            if (!ActivationAllowed(plugin) || player == null)
                return;
            if (ZNet.instance == null || !ZNet.instance.IsServer() ||
                !ZNet.instance.IsDedicated())
                return;
            if (ZDOMan.instance == null)
                return;
            try
            {
                ZNetView playerView = player.GetComponent<ZNetView>();
                ZDO playerZdo = playerView == null ? null : playerView.GetZDO();
                if (playerZdo == null || !playerZdo.IsValid())
                    return;
                long playerId = playerZdo.GetLong(ZDOVars.s_playerID, 0L);
                DedicatedPlayerState state = null;
                foreach (KeyValuePair<long, DedicatedPlayerState> entry in DedicatedStates)
                {
                    if (entry.Value.CharacterId == playerZdo.m_uid ||
                        (playerId != 0L && entry.Value.PlayerId == playerId))
                    {
                        state = entry.Value;
                        break;
                    }
                }
                ZNetPeer peer = null;
                IList<ZNetPeer> peers = new List<ZNetPeer>(ZNet.instance.GetPeers());
                for (int i = 0; i < peers.Count; i++)
                {
                    ZNetPeer candidate = peers[i];
                    if (candidate == null)
                        continue;
                    if ((state != null && candidate.m_uid == state.PeerId) ||
                        candidate.m_characterID == playerZdo.m_uid)
                    {
                        peer = candidate;
                        break;
                    }
                }
                // A record is created only when a peer and a non-zero player id are known.
                // LastDead starts true so the next poll does not count the same death again.
                if (state == null && peer != null && playerId != 0L)
                {
                    state = new DedicatedPlayerState
                    {
                        PeerId = peer.m_uid,
                        PlayerId = playerId,
                        CharacterId = playerZdo.m_uid,
                        LastEmoteId = playerZdo.GetInt(ZDOVars.s_emoteID, 0),
                        LastDead = true
                    };
                    DedicatedStates[peer.m_uid] = state;
                }
                if (state == null || peer == null)
                {
                    plugin.LogBackpackWarning(
                        "DEATH RPC detected but no tracked peer/state could be resolved for playerId=" +
                        playerId + ".");
                    return;
                }
                state.LastDead = true;
                // Confirmation here lets a pending death proceed even if polling never saw the
                // dead flag.
                state.DeathConfirmed = true;
                RememberDeathPoint(state, playerZdo);
                // Pending opens are cancelled so no open RPC is sent while the backpack waits to
                // become a tombstone.
                state.OpenAt = -1f;
                state.OpenAttemptsRemaining = 0;
                plugin.LogBackpackInfo("DEATH RPC detected for " + peer.m_playerName +
                                       " playerId=" + state.PlayerId + ".");
                if (state.PendingDeathAt < 0f)
                    state.PendingDeathAt = Time.realtimeSinceStartup + 1.0f;
            }
            catch (Exception exception)
            {
                plugin.LogBackpackError("Dedicated death RPC handling failed: " + exception);
            }
        }

        /// <summary>
        /// Listen-host emote hook for the local player only. A matching emote, compared
        /// case-insensitively with "wave" as the fallback when none is configured, queues an open
        /// 0.15 seconds later. A repeat before then moves the time forward.
        /// </summary>
        internal static void QueueLocalOpen(Player player, string emote, bool emoteStarted)
        {
            Plugin plugin = Plugin.Instance;
            if (player == null || player != Player.m_localPlayer)
                return;
            if (!ActivationAllowed(plugin))
                return;
            if (ZNet.instance == null || ZNet.instance.IsDedicated() || !ZNet.instance.IsServer())
                return;

            string configured = plugin.BackpackOpenEmoteValue;
            if (!string.Equals(emote ?? string.Empty, configured ?? "wave",
                               StringComparison.OrdinalIgnoreCase))
                return;

            openAt = Time.realtimeSinceStartup + 0.15f;
        }

        /// <summary>
        /// Binds or creates the local backpack, moves it under the player and shows it in the
        /// inventory GUI. Open errors are logged instead of propagating into the tick.
        /// </summary>
        private static void OpenBackpackNow(Player player, Plugin plugin)
        {
            if (!EnsureBackpack(player, plugin))
                return;
            if (backpack == null || InventoryGui.instance == null)
                return;

            FollowPlayer(player);
            try
            {
                backpack.SetInUse(true);
                InventoryGui.instance.Show(backpack, 1);
                if (plugin.VerboseLoggingValue)
                {
                    Inventory inventory = backpack.GetInventory();
                    plugin.LogBackpackInfo("OPEN local-test backpack zdo=" + backpackId +
                                           " size=" + inventory.GetWidth() + "x" +
                                           inventory.GetHeight() + " items=" +
                                           inventory.NrOfItems() + ".");
                }
            }
            catch (Exception exception)
            {
                plugin.LogBackpackError("Open failed: " + exception);
            }
        }

        /// <summary>
        /// Returns true at once when a backpack is already bound. Otherwise it binds one found near
        /// the player and grows it if needed, or creates a new hidden chest.
        /// </summary>
        private static bool EnsureBackpack(Player player, Plugin plugin)
        {
            if (backpackObject != null && backpack != null)
                return true;

            long playerId = player.GetPlayerID();
            GameObject recovered = FindExistingBackpack(player, playerId, plugin);
            if (recovered != null)
            {
                BindRuntimeBackpack(recovered);
                EnsureCapacity(player, plugin);
                return backpack != null;
            }

            int slots = GetDesiredSlots(plugin);
            GameObject created = CreateHiddenBackpack(player, playerId, slots, plugin);
            if (created == null)
                return false;

            BindRuntimeBackpack(created);
            return backpack != null;
        }

        /// <summary>
        /// Scans the sectors around the player's zone for a ZDO carrying the marker and this
        /// player's id, and returns the first whose GameObject exists or can be created. Failures
        /// are logged and give null, and the buffer is emptied in every case.
        /// </summary>
        private static GameObject FindExistingBackpack(Player player, long playerId, Plugin plugin)
        {
            SearchZdos.Clear();
            try
            {
                Vector2s zone = ZoneSystem.GetZone(player.transform.position);
                ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(2, 0, false), SearchZdos, null);
                for (int i = 0; i < SearchZdos.Count; i++)
                {
                    ZDO zdo = SearchZdos[i];
                    if (zdo == null || !zdo.IsValid())
                        continue;
                    if (!zdo.GetBool(MarkerKey, false))
                        continue;
                    if (zdo.GetLong(PlayerKey, 0L) != playerId)
                        continue;

                    GameObject obj = ZNetScene.instance.FindInstance(zdo.m_uid);
                    if (obj == null)
                    {
                        // When the ZDO has no instance yet, ZNetScene's CreateObject is invoked
                        // through reflection to instantiate it from the ZDO.
                        MethodInfo createObject = AccessTools.Method(typeof(ZNetScene), "CreateObject",
                            new Type[] { typeof(ZDO) });
                        if (createObject != null)
                            obj = createObject.Invoke(ZNetScene.instance, new object[] { zdo }) as GameObject;
                    }
                    if (obj != null)
                    {
                        if (plugin.VerboseLoggingValue)
                            plugin.LogBackpackInfo("RECOVERED local-test backpack zdo=" + zdo.m_uid +
                                                   " player=" + playerId + ".");
                        return obj;
                    }
                }
            }
            catch (Exception exception)
            {
                plugin.LogBackpackWarning("Recovery scan failed: " + exception.Message);
            }
            finally
            {
                SearchZdos.Clear();
            }
            return null;
        }

        /// <summary>
        /// Instantiates a vanilla chest as a hidden local backpack sized for the given slots, then
        /// tags its ZDO with marker, player and slots. The prefab's Container fields are changed
        /// only for the instantiation and restored in the finally block even if it throws. Returns
        /// null and logs when the prefab or its components are missing.
        /// </summary>
        private static GameObject CreateHiddenBackpack(Player player, long playerId, int slots, Plugin plugin)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("piece_chest_private");
            if (prefab == null)
                prefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
            if (prefab == null)
            {
                plugin.LogBackpackError("Could not find a vanilla chest prefab to host the Rusty backpack.");
                return null;
            }

            Container sourceContainer = prefab.GetComponent<Container>();
            if (sourceContainer == null)
            {
                plugin.LogBackpackError("Selected vanilla chest prefab has no Container component.");
                return null;
            }

            int width, height;
            ServerQoLRules.GetBackpackInventorySize(slots, out width, out height);
            int oldWidth = sourceContainer.m_width;
            int oldHeight = sourceContainer.m_height;
            string oldName = sourceContainer.m_name;
            Container.PrivacySetting oldPrivacy = sourceContainer.m_privacy;
            bool oldGuardCheck = sourceContainer.m_checkGuardStone;
            bool oldAutoDestroy = sourceContainer.m_autoDestroyEmpty;

            GameObject obj = null;
            try
            {
                // Awake copies the prefab's inventory size, so the prefab is adjusted
                // for instantiation and its original values are restored afterwards.
                sourceContainer.m_width = width;
                sourceContainer.m_height = height;
                sourceContainer.m_name = "Rusty Backpack";
                sourceContainer.m_privacy = Container.PrivacySetting.Private;
                sourceContainer.m_checkGuardStone = false;
                sourceContainer.m_autoDestroyEmpty = false;
                // Placed half a unit below the player, matching FollowPlayer, so it sits out of
                // sight.
                Vector3 pos = player.transform.position + Vector3.down * 0.5f;
                obj = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            }
            finally
            {
                sourceContainer.m_width = oldWidth;
                sourceContainer.m_height = oldHeight;
                sourceContainer.m_name = oldName;
                sourceContainer.m_privacy = oldPrivacy;
                sourceContainer.m_checkGuardStone = oldGuardCheck;
                sourceContainer.m_autoDestroyEmpty = oldAutoDestroy;
            }
            if (obj == null)
                return null;

            ZNetView view = obj.GetComponent<ZNetView>();
            Container container = obj.GetComponent<Container>();
            // A half-initialised object is destroyed rather than bound, so only instances with a
            // ZDO and a Container are returned.
            if (view == null || view.GetZDO() == null || container == null)
            {
                plugin.LogBackpackError("Vanilla chest host did not initialize correctly.");
                UnityEngine.Object.Destroy(obj);
                return null;
            }

            ZDO zdo = view.GetZDO();
            zdo.Persistent = true;
            zdo.Set(MarkerKey, true);
            zdo.Set(PlayerKey, playerId);
            zdo.Set(SlotsKey, slots, false);
            MakeInvisibleAndSafe(obj, container);
            if (plugin.VerboseLoggingValue)
                plugin.LogBackpackInfo("CREATED local-test backpack zdo=" + zdo.m_uid +
                                       " slots=" + slots + " (" + width + "x" + height + ") player=" +
                                       playerId + ".");
            return obj;
        }

        /// <summary>
        /// Caches the object, its Container and its ZDO id, and reapplies the name, privacy and
        /// hidden settings. A recovered object may have been created from unmodified prefab values.
        /// </summary>
        private static void BindRuntimeBackpack(GameObject obj)
        {
            backpackObject = obj;
            backpack = obj == null ? null : obj.GetComponent<Container>();
            ZNetView view = obj == null ? null : obj.GetComponent<ZNetView>();
            backpackId = view != null && view.GetZDO() != null ? view.GetZDO().m_uid : ZDOID.None;
            if (backpack != null)
            {
                backpack.m_name = "Rusty Backpack";
                backpack.m_privacy = Container.PrivacySetting.Private;
                backpack.m_checkGuardStone = false;
                backpack.m_autoDestroyEmpty = false;
                MakeInvisibleAndSafe(obj, backpack);
            }
        }

        /// <summary>
        /// Disables renderers, colliders and lights on the object and all its children, including
        /// inactive ones, so the hidden chest cannot be seen or touched. It also disables WearNTear
        /// on the root.
        /// </summary>
        private static void MakeInvisibleAndSafe(GameObject obj, Container container)
        {
            if (obj == null)
                return;

            Renderer[] renderers = obj.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
                renderers[i].enabled = false;

            Collider[] colliders = obj.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
                colliders[i].enabled = false;

            Light[] lights = obj.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
                lights[i].enabled = false;

            WearNTear wear = obj.GetComponent<WearNTear>();
            if (wear != null)
                wear.enabled = false;

            if (container != null)
            {
                container.m_name = "Rusty Backpack";
                container.m_checkGuardStone = false;
                container.m_autoDestroyEmpty = false;
            }
        }

        /// <summary>
        /// Keeps the local backpack half a unit below the player each time it is called; nothing
        /// happens without a bound backpack or a player.
        /// </summary>
        private static void FollowPlayer(Player player)
        {
            if (backpackObject == null || player == null)
                return;
            backpackObject.transform.position = player.transform.position + Vector3.down * 0.5f;
        }

        /// <summary>
        /// Grows the local backpack when its cells fall short of the desired slots. Each item is
        /// cloned into a new, larger hidden chest. The old chest is destroyed only after every
        /// clone was added. Example: a 16-cell inventory with 24 desired slots gets a new 24-slot
        /// chest, and the old one is destroyed after the copy.
        /// </summary>
        private static void EnsureCapacity(Player player, Plugin plugin)
        {
            if (backpack == null || backpackObject == null)
                return;

            int desiredSlots = GetDesiredSlots(plugin);
            Inventory inventory = backpack.GetInventory();
            if (inventory == null)
                return;
            if (inventory.GetWidth() * inventory.GetHeight() >= desiredSlots)
                return;

            // Never mutate/delete in place. The new shell is filled fully before the swap.
            try
            {
                var items = inventory.GetAllItems();
                GameObject replacement = CreateHiddenBackpack(player, player.GetPlayerID(),
                                                              desiredSlots, plugin);
                if (replacement == null)
                    return;
                Inventory replacementInventory = replacement.GetComponent<Container>().GetInventory();
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData clone = items[i].Clone();
                    // A failed add aborts the upgrade and destroys the replacement, leaving the
                    // old backpack bound.
                    if (!replacementInventory.AddItem(clone))
                    {
                        plugin.LogBackpackError(
                            "Capacity upgrade aborted because an item could not be copied. Old backpack kept intact.");
                        ZNetScene.instance.Destroy(replacement);
                        return;
                    }
                }

                GameObject old = backpackObject;
                ZDOID oldId = backpackId;
                // The replacement is bound before the old object is destroyed, so the cached
                // references never point at a destroyed object.
                BindRuntimeBackpack(replacement);
                ZNetScene.instance.Destroy(old);
                if (plugin.VerboseLoggingValue)
                    plugin.LogBackpackInfo("RESIZED local-test backpack " + oldId + " -> " +
                                           backpackId + " slots=" + desiredSlots + ".");
            }
            catch (Exception exception)
            {
                plugin.LogBackpackError("Resize failed; old backpack left intact: " + exception);
            }
        }

        /// <summary>
        /// Counts how many BossKeys are set as global keys, skipping any key whose lookup throws.
        /// The count, initial slots and slots per boss are passed to the shared rule. Example: both
        /// keys set gives defeated = 2.
        /// </summary>
        private static int GetDesiredSlots(Plugin plugin)
        {
            int defeated = 0;
            if (ZoneSystem.instance != null)
            {
                for (int i = 0; i < BossKeys.Length; i++)
                {
                    try
                    {
                        if (ZoneSystem.instance.GetGlobalKey(BossKeys[i]))
                            defeated++;
                    }
                    catch { }
                }
            }
            return ServerQoLRules.CalculateBackpackSlots(
                plugin.BackpackInitialSlotsValue,
                plugin.BackpackSlotsPerBossValue,
                defeated);
        }

        /// <summary>
        /// Drops only the cached references; the old object and its ZDO remain in the world.
        /// </summary>
        private static void ForgetRuntimeReference()
        {
            backpack = null;
            backpackObject = null;
            backpackId = ZDOID.None;
        }
    }
}
