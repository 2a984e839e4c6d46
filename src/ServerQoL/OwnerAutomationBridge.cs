/*
 * Routes automation, store and process-chest handoff jobs from the server to whoever owns the
 * target object. If the server's own session owns it, the job runs in place; otherwise it goes to
 * the owning client over a routed RPC. Tick must be called repeatedly. It clears all readiness
 * state whenever the ZNet instance changes, and registers RPC handlers once per instance while
 * running as server. Clients announce readiness with version-tagged RPCs, and the Can* checks gate
 * every dispatch.
 */
using System.Collections.Generic;

namespace SolvaVik.ServerQoL {

internal static class OwnerAutomationBridge {
    private static ZNet lastNet;
    private static bool registered;
    /// <summary>
    /// Needed by all three job kinds through CanRun, so store and handoff readiness count only
    /// after an automation-ready announcement.
    /// </summary>
    private static readonly HashSet<long> ReadyOwners = new HashSet<long>();
    private static readonly HashSet<long> ReadyStoreOwners = new HashSet<long>();
    private static readonly HashSet<long> ReadyHandoffOwners = new HashSet<long>();
    internal static void Tick() {
        ZNet net = ZNet.instance;
        // A new ZNet means a new session, so peer ids and handlers from the old one are dropped.
        // Resetting the registered flag makes the handlers register again against the current
        // routed RPC instance.
        if (net != lastNet) {
            lastNet = net; registered = false; ReadyOwners.Clear(); ReadyStoreOwners.Clear(); ReadyHandoffOwners.Clear();
            SolvaVik.Automation.OwnerAutomation.Clear();
            SolvaVik.Automation.LiveAutoStore.Clear();
            SolvaVik.Automation.ProcessChestHandoff.Clear();
        }
        // On clients, or before networking exists, this returns early, which also skips the local
        // automation ticks.
        if (net == null || !net.IsServer() || ZRoutedRpc.instance == null) return;
        if (!registered) {
            ZRoutedRpc.instance.Register<string>("RHSQOL_AutomationReady_v2", OnReady);
            ZRoutedRpc.instance.Register<string>("RHSQOL_StoreReady_v3", OnStoreReady);
            ZRoutedRpc.instance.Register<ZPackage>("RHSQOL_StoreResult_v3", AutoStoreModule.OnResult);
            ZRoutedRpc.instance.Register<string>("RHSQOL_ProcessChestReady_v1", OnHandoffReady);
            ZRoutedRpc.instance.Register<ZPackage>("RHSQOL_ProcessChestResult_v1", AutoProcessModule.OnHandoffResult);
            BackpackModule.RegisterRpc();
            CraftAuditModule.RegisterRpc();
            registered = true;
        }
        SolvaVik.Automation.OwnerAutomation.Tick();
        SolvaVik.Automation.LiveAutoStore.Tick();
    }
    private static void OnReady(long sender, string version) {
        // A client sending any other version never becomes ready, so jobs for its objects are
        // refused rather than sent.
        if (version != "2" || !Plugin.IsServer()) return;
        var peer = FindPeer(sender);
        if (peer != null && peer.IsReady()) ReadyOwners.Add(sender);
    }
    private static void OnStoreReady(long sender, string version) {
        var peer = FindPeer(sender);
        if (version == "3" && Plugin.IsServer() && peer != null && peer.IsReady()) ReadyStoreOwners.Add(sender);
    }
    private static void OnHandoffReady(long sender, string version) {
        // CanRun is checked here, so a handoff announcement that arrives before the automation
        // announcement is dropped and not kept.
        if (version == "1" && Plugin.IsServer() && CanRun(sender)) ReadyHandoffOwners.Add(sender);
    }
    internal static bool CanHandoff(long owner) {
        return owner == ZDOMan.GetSessionID() || (ReadyHandoffOwners.Contains(owner) && CanRun(owner));
    }
    internal static bool DispatchHandoff(long owner, ZPackage request) {
        if (!CanHandoff(owner) || ZRoutedRpc.instance == null) return false;
        // When the server itself owns the chest, the handoff runs in place. The result is packed
        // as chest id, token, reason, the order AutoProcessModule.OnHandoffResult reads for a
        // remote reply.
        if (owner == ZDOMan.GetSessionID()) {
            // Handle reports chestId and token through out parameters, and the lambda lets it push
            // a ZDO to a given receiver.
            var reason = SolvaVik.Automation.ProcessChestHandoff.Handle(request, (receiver, id) => ZDOMan.instance.ForceSendZDO(receiver, id), out ZDOID chestId, out int token);
            ZPackage result = new ZPackage();
            result.Write(chestId); result.Write(token); result.Write(reason);
            // Passing owner as the sender makes the local result look exactly like a remote reply.
            AutoProcessModule.OnHandoffResult(owner, result);
        } else ZRoutedRpc.instance.InvokeRoutedRPC(owner, "RHSQOL_ProcessChestHandoff_v1", request);
        return true;
    }
    internal static bool CanStore(long owner) {
        if (owner == ZDOMan.GetSessionID()) return true;
        return ReadyStoreOwners.Contains(owner) && CanRun(owner);
    }
    internal static bool DispatchStore(long owner, ZPackage job) {
        if (!CanStore(owner) || ZRoutedRpc.instance == null) return false;
        // The result comes back through a callback with owner as sender, matching the remote
        // store-result path.
        if (owner == ZDOMan.GetSessionID()) SolvaVik.Automation.LiveAutoStore.Handle(job, Log, result => AutoStoreModule.OnResult(owner, result));
        else ZRoutedRpc.instance.InvokeRoutedRPC(owner, "RHSQOL_StoreJob_v3", job);
        return true;
    }
    internal static ZNetPeer FindPeer(long sender) {
        if (ZNet.instance == null) return null;
        // Iterates over a copy of the peer list and returns the first match by uid, or null.
        foreach (var candidate in new List<ZNetPeer>(ZNet.instance.GetPeers()))
            if (candidate != null && candidate.m_uid == sender) return candidate;
        return null;
    }
    internal static bool CanRun(long owner) {
        if (owner == ZDOMan.GetSessionID()) return true;
        var peer = FindPeer(owner);
        // Set membership alone isn't enough, because a disconnected peer stays in ReadyOwners
        // until the next ZNet change. The live peer is checked again here.
        return ReadyOwners.Contains(owner) && peer != null && peer.IsReady();
    }
    internal static bool Dispatch(ZDO source, ZPackage job) {
        // The owner is read from the ZDO at dispatch time, so the job always goes to the current
        // owner.
        if (source == null || !source.IsValid() || !CanRun(source.GetOwner())) return false;
        long owner = source.GetOwner();
        if (owner == ZDOMan.GetSessionID()) SolvaVik.Automation.OwnerAutomation.Handle(job, Log);
        else ZRoutedRpc.instance.InvokeRoutedRPC(owner, "RHSQOL_AutomationJob_v2", job);
        return true;
    }
    /// <summary>
    /// Messages are dropped when no plugin instance exists.
    /// </summary>
    private static void Log(string text) { if (Plugin.Instance != null) Plugin.Instance.LogOwnerAutomation(text); }
}

}
