/*
 * Three Harmony postfixes send every deserialized ZDO, every fireplace update and every
 * cooking-station update to one module, which on the server, while fires are enabled, sets fuel
 * back to the maximum. A raw ZDO gets its maximum from a registry built lazily from ZNetScene's
 * prefabs, while a loaded fireplace or station uses its own m_maxFuel. Each refill writes the fuel
 * value and force-sends the object, and the first refill of each object is logged. Clear empties
 * the registry and the logged set, so the registry is rebuilt on the next observed ZDO.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SolvaVik.ServerQoL
{
  [HarmonyLib.HarmonyPatch(typeof(ZDO), "Deserialize")]
  internal static class EternalFiresZdoDeserializePatch
  {
    private static void Postfix(ZDO __instance)
    {
      EternalFiresModule.ObserveZdo(__instance);
    }
  }

  [HarmonyLib.HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
  internal static class EternalFiresUpdatePatch
  {
    private static void Postfix(Fireplace __instance)
    {
      EternalFiresModule.ObserveFireplace(__instance);
    }
  }

  [HarmonyLib.HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
  internal static class EternalOvensUpdatePatch
  {
    private static void Postfix(CookingStation __instance)
    {
      EternalFiresModule.ObserveCookingStation(__instance);
    }
  }

  internal static class EternalFiresModule
  {
    /// <summary>
    /// Maximum fuel by prefab-name hash; a prefab with both a fireplace and a station keeps the
    /// larger, so maxima of 10 and 5 store 10.
    /// </summary>
    private static readonly Dictionary<int, float> MaxFuelByPrefab = new Dictionary<int, float>();
    /// <summary>
    /// Objects whose refill was logged once; it keeps growing until Clear.
    /// </summary>
    private static readonly HashSet<ZDOID> LoggedRefills = new HashSet<ZDOID>();
    private static bool prefabRegistryReady;

    internal static void Clear()
    {
      MaxFuelByPrefab.Clear();
      LoggedRefills.Clear();
      prefabRegistryReady = false;
    }

    internal static void ObserveZdo(ZDO zdo)
    {
      Plugin plugin = Plugin.Instance;
      if (plugin == null || zdo == null) return;
      if (!Plugin.IsServer() || !plugin.FiresEnabled) return;
      if (!zdo.IsValid()) return;
      EnsurePrefabRegistry();
      // While the scene has no prefabs or none burns fuel, the registry stays unready and each
      // call tries to build it again.
      if (!prefabRegistryReady) return;

      float max;
      // A prefab missing from the registry burns no fuel, so its ZDO is left alone.
      if (!MaxFuelByPrefab.TryGetValue(zdo.GetPrefab(), out max)) return;
      RefillZdo(zdo, max);
    }

    internal static void ObserveFireplace(Fireplace fireplace)
    {
      Plugin plugin = Plugin.Instance;
      if (plugin == null || fireplace == null) return;
      if (!Plugin.IsServer() || !plugin.FiresEnabled) return;
      // Infinite fuel needs no refill, and a maximum of zero or less leaves nothing to fill to.
      if (fireplace.m_infiniteFuel) return;
      if (fireplace.m_maxFuel <= 0f) return;

      try
      {
        ZNetView view = fireplace.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        RefillZdo(view.GetZDO(), fireplace.m_maxFuel);
      }
      catch (Exception ex)
      {
        plugin.LogFireError("Fireplace observe failed: " + ex.Message);
      }
    }

    internal static void ObserveCookingStation(CookingStation station)
    {
      Plugin plugin = Plugin.Instance;
      if (plugin == null || station == null) return;
      if (!Plugin.IsServer() || !plugin.FiresEnabled) return;
      if (!station.m_useFuel) return;
      if (station.m_maxFuel <= 0) return;

      try
      {
        ZNetView view = station.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        RefillZdo(view.GetZDO(), station.m_maxFuel);
      }
      catch (Exception ex)
      {
        plugin.LogFireError("CookingStation observe failed: " + ex.Message);
      }
    }

    private static void RefillZdo(ZDO zdo, float maxFuel)
    {
      if (zdo == null || !zdo.IsValid()) return;
      if (maxFuel <= 0f) return;
      Plugin plugin = Plugin.Instance;
      if (plugin == null) return;

      // A ZDO without a fuel value counts as 0.
      float before = zdo.GetFloat(ZDOVars.s_fuel, 0f);
      if (!ServerQoLRules.ShouldRefillFire(plugin.FiresEnabled, before, maxFuel)) return;

      try
      {
        zdo.Set(ZDOVars.s_fuel, maxFuel);
        // Guarded because ZDOMan may not exist yet; the uid is used to push the changed object
        // out.
        if (ZDOMan.instance != null) ZDOMan.instance.ForceSendZDO(zdo.m_uid);

        // HashSet.Add returns false for a uid already there, so only the first refill per object
        // is logged.
        if (LoggedRefills.Add(zdo.m_uid))
        {
          plugin.LogFireRefill(zdo, before, maxFuel);
        }
      }
      catch (Exception ex)
      {
        plugin.LogFireError("Refill failed for " + SafeZdoId(zdo) + ": " + ex.Message);
      }
    }

    private static void EnsurePrefabRegistry()
    {
      if (prefabRegistryReady) return;
      if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null) return;

      MaxFuelByPrefab.Clear();
      int fireplaces = 0;
      int stations = 0;

      List<GameObject> prefabs = ZNetScene.instance.m_prefabs;
      for (int i = 0; i < prefabs.Count; i++)
      {
        GameObject go = prefabs[i];
        if (go == null) continue;
        // The same hash a ZDO made from this prefab returns from GetPrefab, which is what
        // ObserveZdo looks up.
        int hash = go.name.GetStableHashCode();

        Fireplace fireplace = null;
        // A lookup that throws counts as no fireplace on this prefab.
        try { fireplace = go.GetComponentInChildren<Fireplace>(); } catch { }
        if (fireplace != null && !fireplace.m_infiniteFuel && fireplace.m_maxFuel > 0f)
        {
          float current;
          if (!MaxFuelByPrefab.TryGetValue(hash, out current) || fireplace.m_maxFuel > current)
          {
            MaxFuelByPrefab[hash] = fireplace.m_maxFuel;
          }
          fireplaces++;
        }

        CookingStation station = null;
        try { station = go.GetComponentInChildren<CookingStation>(); } catch { }
        if (station != null && station.m_useFuel && station.m_maxFuel > 0)
        {
          float max = station.m_maxFuel;
          float current;
          if (!MaxFuelByPrefab.TryGetValue(hash, out current) || max > current)
          {
            MaxFuelByPrefab[hash] = max;
          }
          stations++;
        }
      }

      // An empty result stays unready, and the next call starts again from the Clear above.
      if (MaxFuelByPrefab.Count > 0)
      {
        prefabRegistryReady = true;
        Plugin plugin = Plugin.Instance;
        if (plugin != null) plugin.LogFireRegistry(fireplaces, stations, MaxFuelByPrefab.Count);
      }
    }

    private static string SafeZdoId(ZDO zdo)
    {
      // Falls back to "unknown" so that logging an error cannot itself throw.
      try { return zdo == null ? "unknown" : zdo.m_uid.ToString(); }
      catch { return "unknown"; }
    }
  }
}
