// Stand-in for the game's classes ZNet, ZNetPeer, ZRpc, ZRoutedRpc, ZNetView and ZNetScene, written
// for Saga. One process is the whole network: the local world is the server, it has no remote
// peers, and calls registered by name are invoked in this process when they are sent to the
// server, to everybody or to this process's own uid.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public ZDOID m_characterID;
    }

    public static ZNet instance;
    private static long s_uid;
    /// <summary>The id of the world this process runs.</summary>
    public long m_worldUID = 1L;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    /// <summary>Starts the local world: a new session with its objects and routed calls.</summary>
    private void Awake()
    {
        instance = this;
        s_uid = 1L + System.Random.Shared.NextInt64(long.MaxValue - 1L);
        new ZDOMan(s_uid);
        new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    public static long GetUID() => s_uid;
    public long GetWorldUID() => m_worldUID;
    public bool IsServer() => true;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public List<ZNetPeer> GetConnectedPeers() => m_peers.FindAll(peer => peer.IsReady());
    /// <summary>The server's peer, which a server does not have.</summary>
    public ZNetPeer GetServerPeer() => null;

    /// <summary>The players that exist in this world.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        foreach (Player player in Player.GetAllPlayers())
            list.Add(new PlayerInfo { m_characterID = player.GetZDOID() });
        return list;
    }
}

public class ZRpc
{
    public bool IsConnected() => true;
}

public class ZNetPeer
{
    public long m_uid;
    public long m_playerID;
    public ZDOID m_characterID = ZDOID.None;
    public ZRpc m_rpc = new ZRpc();

    public bool IsReady() => m_uid != 0L;
}

/// <summary>A handler registered by name; arguments are passed as sent, a package is read from its start.</summary>
public abstract class RoutedMethodBase
{
    public abstract void Invoke(long sender, object[] parameters);

    protected static T Arg<T>(object[] parameters, int index)
    {
        object value = parameters[index];
        if (value is ZPackage package) value = new ZPackage(package.GetArray());
        return value is T typed ? typed : (T)Convert.ChangeType(value, typeof(T));
    }
}

public sealed class RoutedMethod<T> : RoutedMethodBase
{
    private readonly Action<long, T> m_action;
    public RoutedMethod(Action<long, T> action) => m_action = action;
    public override void Invoke(long sender, object[] parameters) => m_action(sender, Arg<T>(parameters, 0));
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    public ZRoutedRpc() => instance = this;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>
    /// Runs the handler here when the target is everybody or this process (the server); a call for
    /// an object goes to the handler its view registered. Calls for other peers reach nobody.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != ZNet.GetUID()) return;
        long sender = ZNet.GetUID();
        if (!targetZDO.IsNone())
        {
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(targetZDO) : null;
            if (view != null) view.HandleRPC(sender, methodName, parameters);
            return;
        }
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out RoutedMethodBase method)) method.Invoke(sender, parameters);
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public ZDO m_zdo;
    public readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    /// <summary>Creates the object's ZDO, owned here, when a world is running.</summary>
    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.m_view = this;
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo == null) return;
        if (ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
        ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.GetOwner() == ZNet.GetUID();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>Calls the named handler of this view when the target is everybody or this process.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || targetID != Everybody && targetID != ZNet.GetUID()) return;
        HandleRPC(ZNet.GetUID(), method, parameters);
    }

    internal void HandleRPC(long sender, string method, object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out RoutedMethodBase handler)) handler.Invoke(sender, parameters);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    /// <summary>The prefabs objects are made from, found by the hash of their name.</summary>
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(int hash) => m_prefabs.Find(prefab => prefab != null && prefab.name.GetStableHashCode() == hash);

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;
    public ZNetView FindInstance(ZDOID id) => FindInstance(ZDOMan.instance?.GetZDO(id));
}
