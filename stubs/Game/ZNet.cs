// Stand-in for the game's server networking (global namespace), which cannot be had here: the object
// manager and its zones, the server and its peers, and routed RPCs. No bytes go over a network: a
// peer's RPC reaches this machine through ZRoutedRpc.Receive, and what the server sends to a peer is
// kept in ZRoutedRpc.Sent for the host to print.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector2s
{
    public int x;
    public int y;

    public Vector2s(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

/// <summary>How many zones around a zone a search covers (the near area; the rest is not used here).</summary>
public struct SimulationDistance
{
    public int m_nearArea;

    public SimulationDistance(int nearArea, int distantArea, bool includeDistant = false) => m_nearArea = nearArea;
}

public sealed class ZDOMan
{
    private readonly long sessionId;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    private uint nextId;

    public ZDOMan(long sessionId)
    {
        this.sessionId = sessionId;
        instance = this;
    }

    public static ZDOMan instance { get; private set; }

    /// <summary>Each (peer, id) force-sent, peer 0 for every peer.</summary>
    public List<KeyValuePair<long, ZDOID>> ForceSent { get; } = new List<KeyValuePair<long, ZDOID>>();

    public static long GetSessionID() => instance == null ? 0L : instance.sessionId;
    public IEnumerable<ZDO> GetAll() => objects.Values;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(sessionId, ++nextId), position, prefabHash);
        zdo.SetOwner(sessionId);
        objects.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !objects.Remove(zdo.m_uid)) return;
        zdo.valid = false;
        GameObject instanceObject = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(zdo.m_uid);
        if (instanceObject != null) UnityEngine.Object.Destroy(instanceObject);
    }

    public void ForceSendZDO(ZDOID id) => ForceSent.Add(new KeyValuePair<long, ZDOID>(0L, id));
    public void ForceSendZDO(long peerId, ZDOID id) => ForceSent.Add(new KeyValuePair<long, ZDOID>(peerId, id));

    /// <summary>Every object in the zones within the near area of the zone.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantObjects = null)
    {
        foreach (ZDO zdo in objects.Values)
        {
            Vector2s zone = ZoneSystem.GetZone(zdo.GetPosition());
            if (Math.Abs(zone.x - sector.x) <= area.m_nearArea && Math.Abs(zone.y - sector.y) <= area.m_nearArea)
                sectorObjects.Add(zdo);
        }
    }
}

/// <summary>The connection a peer came in on; only its host name is read.</summary>
public sealed class PeerSocket
{
    private readonly string hostName;
    public PeerSocket(string hostName) => this.hostName = hostName;
    public string GetHostName() => hostName;
}

public sealed class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public long m_playerID;
    public Vector3 m_refPos;
    public ZDOID m_characterID = ZDOID.None;
    internal bool connected;
    private readonly PeerSocket m_socket;

    public ZNetPeer(PeerSocket socket, long uid, string playerName)
    {
        m_socket = socket;
        m_uid = uid;
        m_playerName = playerName;
    }

    public Vector3 GetRefPos() => m_refPos;
    public bool IsReady() => connected;
}

public sealed class ZNet : MonoBehaviour
{
    private static readonly DateTime Epoch = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private readonly List<ZNetPeer> peers = new List<ZNetPeer>();
    public bool m_dedicated = true;

    public static ZNet instance { get; private set; }

    private void Awake()
    {
        instance = this;
        new ZDOMan(1000L);
        new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() => true;
    public bool IsDedicated() => m_dedicated;
    public List<ZNetPeer> GetPeers() => peers;
    public long GetWorldUID() => 1L;

    /// <summary>The game clock, which runs with the engine's clock.</summary>
    public DateTime GetTime() => Epoch.AddSeconds(Time.realtimeSinceStartup);

    public void AddPeer(ZNetPeer peer)
    {
        peer.connected = true;
        peers.Add(peer);
    }

    public void RemovePeer(ZNetPeer peer)
    {
        peer.connected = false;
        peers.Remove(peer);
    }
}

public sealed class ZRoutedRpc
{
    private readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();

    public ZRoutedRpc() => instance = this;

    public static ZRoutedRpc instance { get; private set; }

    /// <summary>What this machine sent to others, oldest first.</summary>
    public List<(long Target, string Method, object[] Parameters)> Sent { get; } =
        new List<(long Target, string Method, object[] Parameters)>();

    public void Register<T>(string name, Action<long, T> handler) => handlers[name] = handler;

    public void InvokeRoutedRPC(long target, string name, params object[] parameters)
    {
        Sent.Add((target, name, parameters));
        if (target == ZDOMan.GetSessionID()) Receive(target, name, parameters);
    }

    /// <summary>An RPC from the sender reaching this machine: the handler registered under its name runs.</summary>
    public void Receive(long sender, string name, params object[] parameters)
    {
        if (!handlers.TryGetValue(name, out Delegate handler)) return;
        var args = new object[parameters.Length + 1];
        args[0] = sender;
        // A package arrives as a fresh copy, read from its start.
        for (int i = 0; i < parameters.Length; i++)
            args[i + 1] = parameters[i] is ZPackage pkg ? new ZPackage(pkg.GetArray()) : parameters[i];
        handler.DynamicInvoke(args);
    }
}
