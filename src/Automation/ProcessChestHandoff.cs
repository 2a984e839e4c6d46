using System;
using System.Collections.Generic;
using SolvaVik.ServerQoL;
using UnityEngine;

namespace SolvaVik.Automation
{
    /// <summary>
    /// The chest owner's side of an AutoProcess handoff: gives a loaded, closed chest near the
    /// station to the station's owner when it holds something the station takes.
    /// </summary>
    internal static class ProcessChestHandoff
    {
        private static readonly Dictionary<ZDOID, int> NewestTokens = new Dictionary<ZDOID, int>();

        internal static string Handle(ZPackage request, Action<long, ZDOID> forceSend, out ZDOID chestId, out int token)
        {
            // A package handed over in this session was just written, so read from the start.
            request.SetPos(0);
            ZDOID stationId = request.ReadZDOID();
            chestId = request.ReadZDOID();
            token = request.ReadInt();
            long deadline = request.ReadLong();
            long stationOwner = request.ReadLong();
            request.ReadLong(); // player id, not needed here
            float range = request.ReadFloat();
            int leaveFuel = request.ReadInt();
            int leaveOre = request.ReadInt();

            // Only a token newer than the last one answered for this chest is answered, and
            // recorded whatever the answer.
            int newest;
            if (NewestTokens.TryGetValue(chestId, out newest) && token <= newest) return "stale token";
            NewestTokens[chestId] = token;

            if (ZNet.instance.GetTime().Ticks > deadline) return "expired";
            ZDO chestZdo = ZDOMan.instance.GetZDO(chestId);
            if (chestZdo == null) return "chest gone";
            ZDO stationZdo = ZDOMan.instance.GetZDO(stationId);
            if (stationZdo == null) return "station gone";
            GameObject chestObject = ZNetScene.instance.FindInstance(chestId);
            Container container = chestObject == null ? null : chestObject.GetComponent<Container>();
            if (container == null) return "chest not loaded";
            GameObject stationObject = ZNetScene.instance.FindInstance(stationId);
            Smelter smelter = stationObject == null ? null : stationObject.GetComponent<Smelter>();
            if (smelter == null) return "station not loaded";
            if (chestZdo.GetOwner() != ZDOMan.GetSessionID()) return "chest not owned here";
            if (chestZdo.GetInt(ZDOVars.s_inUse) != 0) return "chest open";
            if ((chestZdo.GetPosition() - stationZdo.GetPosition()).sqrMagnitude > range * range) return "out of range";
            if (!HasWork(smelter, container.GetInventory(), leaveFuel, leaveOre)) return "nothing to move";

            chestZdo.SetOwner(stationOwner);
            forceSend(stationOwner, chestId);
            return "granted";
        }

        internal static void Clear()
        {
            NewestTokens.Clear();
        }

        private static bool HasWork(Smelter smelter, Inventory inventory, int leaveFuel, int leaveOre)
        {
            // Stations without a fuel item take only input.
            if (smelter.m_fuelItem != null && ServerQoLRules.AvailableAboveReserve(
                inventory.CountItems(smelter.m_fuelItem.m_itemData.m_shared.m_name), leaveFuel) > 0) return true;
            for (int i = 0; i < smelter.m_conversion.Count; i++)
                if (ServerQoLRules.AvailableAboveReserve(
                    inventory.CountItems(smelter.m_conversion[i].m_from.m_itemData.m_shared.m_name), leaveOre) > 0) return true;
            return false;
        }
    }
}
