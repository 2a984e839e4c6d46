/*
 * Feeds a smelter-type station from nearby chests, running on the session that owns both the
 * station and the chests. Handle decodes a version-1 package into a job keyed by station. Tick
 * drains the queued jobs and runs each once. Run moves fuel, then each conversion input, one unit
 * at a time from every chest that LoadedChest accepts, writing straight into the station's ZDO. A
 * job that pauses is dropped, not retried, until a new package arrives for that station.
 * LiveAutoStore uses LoadedChest for the same chest checks.
 */
using System;
using System.Collections.Generic;
using SolvaVik.ServerQoL;
using UnityEngine;

namespace SolvaVik.Automation
{
    /// <summary>
    /// The station owner's side of AutoProcess: feeds a loaded station from loaded, closed chests
    /// this session owns.
    /// </summary>
    internal static class OwnerAutomation
    {
        private sealed class Job
        {
            internal ZDOID Station;
            internal float Range;
            internal int MaxFuelTransfers;
            internal int MaxOreTransfers;
            internal int LeaveFuel;
            internal int LeaveOre;
            internal List<ZDOID> Chests;
            internal Action<string> Log;
        }

        private static readonly Dictionary<ZDOID, Job> Jobs = new Dictionary<ZDOID, Job>();

        internal static void Handle(ZPackage job, Action<string> log)
        {
            // A package handed over in this session was just written, so read from the start.
            job.SetPos(0);
            // A leading version other than 1 drops the package without reading the rest.
            if (job.ReadInt() != 1) return;
            var entry = new Job { Log = log, Chests = new List<ZDOID>() };
            entry.Station = job.ReadZDOID();
            entry.Range = job.ReadFloat();
            entry.MaxFuelTransfers = job.ReadInt();
            entry.MaxOreTransfers = job.ReadInt();
            entry.LeaveFuel = job.ReadInt();
            entry.LeaveOre = job.ReadInt();
            int count = job.ReadInt();
            for (int i = 0; i < count; i++) entry.Chests.Add(job.ReadZDOID());
            // A newer job for the same station replaces the older one.
            Jobs[entry.Station] = entry;
        }

        internal static void Tick()
        {
            if (Jobs.Count == 0) return;
            // The values are copied and the queue is cleared before any job runs, so each job
            // handed over runs at most once.
            var jobs = new List<Job>(Jobs.Values);
            Jobs.Clear();
            for (int i = 0; i < jobs.Count; i++) Run(jobs[i]);
        }

        internal static void Clear()
        {
            Jobs.Clear();
        }

        private static void Run(Job job)
        {
            GameObject stationObject = ZNetScene.instance.FindInstance(job.Station);
            Smelter smelter = stationObject == null ? null : stationObject.GetComponent<Smelter>();
            ZDO stationZdo = ZDOMan.instance.GetZDO(job.Station);
            if (smelter == null || stationZdo == null)
            {
                job.Log("PAUSED station=" + job.Station + " reason=station not loaded here");
                return;
            }
            // Every write below goes straight into the station ZDO, so the job goes ahead only on
            // the session that owns it.
            if (stationZdo.GetOwner() != ZDOMan.GetSessionID())
            {
                job.Log("PAUSED station=" + job.Station + " reason=not owned here");
                return;
            }

            int fuelMoved = 0;
            int inputMoved = 0;
            // Chests are used in list order and the transfer caps count across all of them. With
            // MaxFuelTransfers 5 and 3 spare fuel in the first chest, the second chest gives at
            // most 2.
            for (int c = 0; c < job.Chests.Count; c++)
            {
                Inventory inventory = LoadedChest(job.Chests[c], stationZdo.GetPosition(), job.Range);
                if (inventory == null) continue;

                // Stations without a fuel item take only input.
                if (smelter.m_fuelItem != null)
                {
                    string fuelName = smelter.m_fuelItem.m_itemData.m_shared.m_name;
                    // One item at a time, so capacity and reserve are checked again each time; part-burnt
                    // fuel counts as a whole unit, so the station never passes its maximum.
                    while (fuelMoved < job.MaxFuelTransfers
                        && ServerQoLRules.HasProcessorCapacity(smelter.m_maxFuel, (float)Math.Ceiling(stationZdo.GetFloat(ZDOVars.s_fuel)))
                        && ServerQoLRules.AvailableAboveReserve(inventory.CountItems(fuelName), job.LeaveFuel) > 0)
                    {
                        inventory.RemoveItem(fuelName, 1);
                        stationZdo.Set(ZDOVars.s_fuel, stationZdo.GetFloat(ZDOVars.s_fuel) + 1f);
                        fuelMoved++;
                    }
                }

                // Each conversion input shares the one input cap, so earlier entries in
                // m_conversion are filled first.
                for (int k = 0; k < smelter.m_conversion.Count; k++)
                {
                    ItemDrop from = smelter.m_conversion[k].m_from;
                    string inputName = from.m_itemData.m_shared.m_name;
                    while (inputMoved < job.MaxOreTransfers
                        && ServerQoLRules.HasProcessorCapacity(smelter.m_maxOre, stationZdo.GetInt(ZDOVars.s_queued))
                        && ServerQoLRules.AvailableAboveReserve(inventory.CountItems(inputName), job.LeaveOre) > 0)
                    {
                        int queued = stationZdo.GetInt(ZDOVars.s_queued);
                        inventory.RemoveItem(inputName, 1);
                        // Queued inputs are stored as numbered keys with s_queued as the count.
                        // With 2 queued, the prefab name goes to "item2" and the count becomes 3.
                        stationZdo.Set("item" + queued, from.gameObject.name);
                        stationZdo.Set(ZDOVars.s_queued, queued + 1);
                        inputMoved++;
                    }
                }
            }

            if (fuelMoved > 0 || inputMoved > 0)
                job.Log("FED station=" + job.Station + " fuel+=" + fuelMoved + " input+=" + inputMoved);
        }

        /// <summary>
        /// The chest's inventory when it is loaded here, owned by this session, closed and within
        /// range of the given point; otherwise null.
        /// </summary>
        internal static Inventory LoadedChest(ZDOID id, Vector3 center, float range)
        {
            GameObject chestObject = ZNetScene.instance.FindInstance(id);
            Container container = chestObject == null ? null : chestObject.GetComponent<Container>();
            ZDO chestZdo = ZDOMan.instance.GetZDO(id);
            if (container == null || chestZdo == null) return null;
            // A chest owned by another session, or marked in use because it is open, is skipped.
            if (chestZdo.GetOwner() != ZDOMan.GetSessionID() || chestZdo.GetInt(ZDOVars.s_inUse) != 0) return null;
            // Squared distance is compared with range squared. A range of 10 accepts a chest
            // exactly 10 units away but not one 10.1 away.
            if ((chestZdo.GetPosition() - center).sqrMagnitude > range * range) return null;
            return container.GetInventory();
        }
    }
}
