using System;
using System.Collections.Generic;
using SolvaVik.ServerQoL;
using UnityEngine;

namespace SolvaVik.Automation
{
    /// <summary>
    /// The chest owner's side of AutoStore: moves a loaded ground drop into the nearest listed
    /// chest that already holds the item and has room, then replies with the outcome.
    /// </summary>
    internal static class LiveAutoStore
    {
        private sealed class Job
        {
            internal ZDOID Drop;
            internal int Token;
            internal long Deadline;
            internal float Range;
            internal List<ZDOID> Chests;
            internal Action<string> Log;
            internal Action<ZPackage> Reply;
        }

        private static readonly List<Job> Jobs = new List<Job>();

        internal static void Handle(ZPackage job, Action<string> log, Action<ZPackage> reply)
        {
            // A package handed over in this session was just written, so read from the start.
            job.SetPos(0);
            var entry = new Job { Log = log, Reply = reply, Chests = new List<ZDOID>() };
            entry.Drop = job.ReadZDOID();
            entry.Token = job.ReadInt();
            entry.Deadline = job.ReadLong();
            entry.Range = job.ReadFloat();
            int count = job.ReadInt();
            for (int i = 0; i < count; i++) entry.Chests.Add(job.ReadZDOID());
            Jobs.Add(entry);
        }

        internal static void Tick()
        {
            if (Jobs.Count == 0) return;
            var jobs = new List<Job>(Jobs);
            Jobs.Clear();
            for (int i = 0; i < jobs.Count; i++) Run(jobs[i]);
        }

        internal static void Clear()
        {
            Jobs.Clear();
        }

        private static void Run(Job job)
        {
            if (ZNet.instance.GetTime().Ticks > job.Deadline)
            {
                Refuse(job, "lease expired");
                return;
            }
            GameObject dropObject = ZNetScene.instance.FindInstance(job.Drop);
            ItemDrop itemDrop = dropObject == null ? null : dropObject.GetComponent<ItemDrop>();
            ZDO dropZdo = ZDOMan.instance.GetZDO(job.Drop);
            if (itemDrop == null || dropZdo == null)
            {
                Refuse(job, "drop not loaded");
                return;
            }

            ItemDrop.ItemData item = itemDrop.m_itemData;
            string name = item.m_shared.m_name;
            // Chests arrive nearest first; the first that takes part of the stack wins.
            for (int c = 0; c < job.Chests.Count; c++)
            {
                Inventory inventory = OwnerAutomation.LoadedChest(job.Chests[c], dropZdo.GetPosition(), job.Range);
                if (inventory == null) continue;
                bool matching = inventory.CountItems(name) > 0;
                int room = Room(inventory, item);
                if (!ServerQoLRules.ShouldUseMatchingAutoStoreTarget(matching, room > 0)) continue;

                int amount = Math.Min(room, item.m_stack);
                ItemDrop.ItemData clone = item.Clone();
                clone.m_stack = amount;
                if (!inventory.AddItem(clone)) continue;
                if (amount >= item.m_stack)
                {
                    ZNetScene.instance.Destroy(dropObject);
                }
                else
                {
                    // The rest stays on the ground with its stack lowered.
                    item.m_stack -= amount;
                    dropZdo.Set(ZDOVars.s_stack, item.m_stack);
                }
                job.Log("STORE drop=" + job.Drop + " token=" + job.Token + " stored=" + amount
                    + " chest=" + job.Chests[c]);
                Send(job, "stored", amount, job.Chests[c]);
                return;
            }
            Refuse(job, "no matching chest with room");
        }

        private static void Refuse(Job job, string reason)
        {
            job.Log("STORE drop=" + job.Drop + " token=" + job.Token + " refused=" + reason);
            Send(job, reason, 0, ZDOID.None);
        }

        private static void Send(Job job, string status, int amount, ZDOID chest)
        {
            // The order AutoStoreModule.OnResult reads: drop, token, status, amount, chest.
            var result = new ZPackage();
            result.Write(job.Drop);
            result.Write(job.Token);
            result.Write(status);
            result.Write(amount);
            result.Write(chest);
            job.Reply(result);
        }

        /// <summary>
        /// How many of the item fit: the free part of each same-named stack plus a full stack per
        /// empty slot.
        /// </summary>
        private static int Room(Inventory inventory, ItemDrop.ItemData item)
        {
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            int room = 0;
            for (int i = 0; i < items.Count; i++)
                if (items[i].m_shared.m_name == item.m_shared.m_name)
                    room += items[i].m_shared.m_maxStackSize - items[i].m_stack;
            room += (inventory.GetWidth() * inventory.GetHeight() - items.Count) * item.m_shared.m_maxStackSize;
            return room;
        }
    }
}
