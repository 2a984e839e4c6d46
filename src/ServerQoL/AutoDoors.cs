/*
 * Closes doors on the server a set delay after they open. Harmony postfixes on ZDO.Deserialize,
 * Door.RPC_UseDoor and Door.UpdateState all feed ObserveZdo, which starts tracking a door object
 * with a close deadline the first time it is seen open. Tick runs at most every 0.2 s, sets state
 * 0 on doors whose deadline has passed, and forces the change out to clients. Which prefabs count
 * as doors comes from a registry built lazily from ZNetScene. Doors that cannot be closed or need
 * a key item are excluded from it. Clear resets every collection and flag, so the registry is
 * built again on next use.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.ServerQoL
{
    internal static class AutoDoorsModule
    {
        /// <summary>
        /// One open door: the ZDO last seen for it and the realtimeSinceStartup value at which it
        /// should be closed.
        /// </summary>
        private sealed class TrackedDoor
        {
            internal ZDO Zdo;
            internal float CloseAt;
        }

        /// <summary>
        /// Stable hashes of door prefab names, compared against ZDO.GetPrefab().
        /// </summary>
        private static readonly HashSet<int> DoorPrefabHashes = new HashSet<int>();
        private static readonly Dictionary<ZDOID, TrackedDoor> Tracked = new Dictionary<ZDOID, TrackedDoor>();
        /// <summary>
        /// Snapshot of Tracked's keys, so entries can be removed from the dictionary while walking
        /// it.
        /// </summary>
        private static readonly List<ZDOID> ScratchKeys = new List<ZDOID>();
        /// <summary>
        /// Stays false until a scan finds at least one door prefab, so an early scan with no doors
        /// is retried on later calls.
        /// </summary>
        private static bool prefabRegistryReady = false;
        private static float nextTick = 0f;

        internal static void Clear()
        {
            DoorPrefabHashes.Clear();
            Tracked.Clear();
            ScratchKeys.Clear();
            prefabRegistryReady = false;
            nextTick = 0f;
        }

        internal static void Tick()
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null) return;
            if (!Plugin.IsServer() || !plugin.DoorsEnabled)
            {
                // Dropping tracked doors while disabled means doors left open get new timers only
                // when they are observed again after re-enabling.
                if (Tracked.Count > 0) Tracked.Clear();
                return;
            }

            EnsurePrefabRegistry();
            if (!prefabRegistryReady) return;

            float now = Time.realtimeSinceStartup;
            if (now < nextTick) return;
            // Throttles the close pass to five runs a second; the registry check above it still
            // runs on every call.
            nextTick = now + 0.2f;

            ScratchKeys.Clear();
            foreach (KeyValuePair<ZDOID, TrackedDoor> pair in Tracked)
            {
                ScratchKeys.Add(pair.Key);
            }

            for (int i = 0; i < ScratchKeys.Count; i++)
            {
                ZDOID key = ScratchKeys[i];
                TrackedDoor tracked;
                if (!Tracked.TryGetValue(key, out tracked)) continue;
                ZDO zdo = tracked.Zdo;
                if (zdo == null || !zdo.IsValid())
                {
                    Tracked.Remove(key);
                    continue;
                }
                // Guards against an id whose object now has a different prefab; such entries are
                // dropped.
                if (!DoorPrefabHashes.Contains(zdo.GetPrefab()))
                {
                    Tracked.Remove(key);
                    continue;
                }

                int state = zdo.GetInt(ZDOVars.s_state);
                // A door already closed by someone else is no longer tracked, so no CLOSED event
                // is logged for it.
                if (state == 0)
                {
                    Tracked.Remove(key);
                    continue;
                }

                if (now < tracked.CloseAt) continue;

                try
                {
                    // Writing state 0 closes the door; ForceSendZDO then sends it to peers without
                    // waiting for the regular sync.
                    zdo.Set(ZDOVars.s_state, 0, true);
                    if (ZDOMan.instance != null)
                    {
                        ZDOMan.instance.ForceSendZDO(zdo.m_uid);
                    }
                    plugin.LogDoorEvent("CLOSED", zdo, state);
                    Tracked.Remove(key);
                }
                catch (Exception ex)
                {
                    plugin.LogDoorError("Close failed for " + SafeZdoId(zdo) + ": " + ex.Message);
                    // On failure the entry is kept and retried 2 s later instead of on the next
                    // 0.2 s pass.
                    tracked.CloseAt = now + 2f;
                }
            }
        }

        internal static void ObserveZdo(ZDO zdo)
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null || zdo == null) return;
            if (!Plugin.IsServer() || !plugin.DoorsEnabled) return;
            EnsurePrefabRegistry();
            if (!prefabRegistryReady || !zdo.IsValid()) return;
            if (!DoorPrefabHashes.Contains(zdo.GetPrefab())) return;

            // Any nonzero state counts as open; the value is passed on to the log as-is.
            int state = zdo.GetInt(ZDOVars.s_state);
            if (state == 0)
            {
                Tracked.Remove(zdo.m_uid);
                return;
            }

            TrackedDoor existing;
            // A door seen again while open only refreshes its ZDO reference, and its first
            // deadline stands, so repeated syncs or uses don't push the close time back.
            if (Tracked.TryGetValue(zdo.m_uid, out existing))
            {
                existing.Zdo = zdo;
                return;
            }

            TrackedDoor added = new TrackedDoor();
            added.Zdo = zdo;
            // With DoorDelay 5 and the door first seen at t = 100, the close happens on the first
            // pass at or after 105, up to about 0.2 s later.
            added.CloseAt = Time.realtimeSinceStartup + plugin.DoorDelay;
            Tracked[zdo.m_uid] = added;
            plugin.LogDoorEvent("OPEN", zdo, state);
        }

        internal static void ObserveDoor(Door door)
        {
            if (door == null) return;
            // Any exception from the component lookup is swallowed, so the patched game method
            // returns normally.
            try
            {
                ZNetView view = door.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return;
                ObserveZdo(view.GetZDO());
            }
            catch { }
        }

        private static void EnsurePrefabRegistry()
        {
            if (prefabRegistryReady) return;
            if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null) return;

            DoorPrefabHashes.Clear();
            List<GameObject> prefabs = ZNetScene.instance.m_prefabs;
            for (int i = 0; i < prefabs.Count; i++)
            {
                GameObject prefab = prefabs[i];
                if (prefab == null) continue;

                Door door = null;
                try
                {
                    // Searches children too, so prefabs whose Door sits below the root are still
                    // registered.
                    door = prefab.GetComponentInChildren<Door>();
                }
                catch { continue; }

                if (door == null) continue;
                // Doors that cannot be closed, or that need a key item, are never auto-closed.
                if (door.m_canNotBeClosed) continue;
                if (door.m_keyItem != null) continue;
                DoorPrefabHashes.Add(prefab.name.GetStableHashCode());
            }

            // An empty scan leaves the flag false so the next call scans again.
            if (DoorPrefabHashes.Count > 0)
            {
                prefabRegistryReady = true;
                Plugin plugin = Plugin.Instance;
                if (plugin != null) plugin.LogDoorRegistry(DoorPrefabHashes.Count);
            }
        }

        private static string SafeZdoId(ZDO zdo)
        {
            // Falls back to "unknown" for a null ZDO or a failing ToString, so the error log line
            // itself can't throw.
            try { return zdo == null ? "unknown" : zdo.m_uid.ToString(); }
            catch { return "unknown"; }
        }
    }

    [HarmonyPatch(typeof(ZDO), "Deserialize")]
    internal static class AutoDoorsZdoDeserializePatch
    {
        private static void Postfix(ZDO __instance)
        {
            AutoDoorsModule.ObserveZdo(__instance);
        }
    }

    [HarmonyPatch(typeof(Door), "RPC_UseDoor")]
    internal static class AutoDoorsRpcPatch
    {
        private static void Postfix(Door __instance)
        {
            AutoDoorsModule.ObserveDoor(__instance);
        }
    }

    [HarmonyPatch(typeof(Door), "UpdateState")]
    internal static class AutoDoorsUpdateStatePatch
    {
        private static void Postfix(Door __instance)
        {
            AutoDoorsModule.ObserveDoor(__instance);
        }
    }
}
