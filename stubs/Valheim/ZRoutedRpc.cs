// Stand-in for the game's ZRoutedRpc: calls by name to a peer (or Everybody). The only peer is this
// one, so a call to it or to Everybody runs the registered handler at once, with this peer as sender.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static readonly long Everybody = 0L;

    public readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc()
    {
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZDOMan.GetSessionID();
        if (targetPeerID != Everybody && targetPeerID != self) return;
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f))
            Call(f, self, parameters);
    }

    public static void Call(Delegate f, long sender, object[] parameters)
    {
        var args = new object[parameters.Length + 1];
        args[0] = sender;
        parameters.CopyTo(args, 1);
        try { f.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}
