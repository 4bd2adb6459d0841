// Stand-in for the game's ZNetView: ties a GameObject to its ZDO. It gets one on Awake when a
// ZNetScene runs and m_forceDisableInit is off (it is on for a placement ghost); RPCs to this peer
// run the registered handler at once.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public static readonly long Everybody = 0L;
    public static bool m_forceDisableInit;

    [NonSerialized] public ZDO m_zdo;
    public readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public void Awake()
    {
        if (m_forceDisableInit || ZNetScene.instance == null || m_zdo != null) return;
        string prefab = gameObject.name;
        int clone = prefab.IndexOf("(Clone)", StringComparison.Ordinal);
        if (clone >= 0) prefab = prefab.Substring(0, clone);
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab.GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership()
    {
        if (!IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }
    public void ResetZDO() => m_zdo = null;

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;

    // To the owner of the ZDO: only when that is this peer does the handler run.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        if (targetID != Everybody && targetID != ZDOMan.GetSessionID()) return;
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f))
            ZRoutedRpc.Call(f, ZDOMan.GetSessionID(), parameters);
    }
}
