/*
 * Records network RPC handlers registered under known names so they can be removed at shutdown.
 * Track snapshots one view's handler, and a ZNet.Awake postfix snapshots the routed handlers for a
 * fixed list of names. Shutdown removes each entry only while it still holds the snapshotted
 * handler, then empties both lists. Track records nothing unless the name is already registered on
 * the view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;

namespace ZalraRia.Saga.Runtime;

internal static class NativeRpcCleanup
{
    private static readonly List<ViewWrite> views = new();
    private static readonly List<Tuple<IDictionary, int, object>> routed = new();

    private sealed class ViewWrite
    {
        public WeakReference<ZNetView> View;
        public object Handler;
        public string Name = "";
    }

    public static void Track(ZNetView view, string name)
    {
        var id = StringExtensionMethods.GetStableHashCode(name);
        // On every 128th call (count 127, 255, …), entries whose view was collected or destroyed
        // are dropped, so the list does not keep growing with dead views.
        if (views.Count % 128 == 127)
            views.RemoveAll(write => !write.View.TryGetTarget(out var target) || target == null);
        if (view != null && view.m_functions.TryGetValue(id, out var handler))
            views.Add(new ViewWrite { View = new(view), Name = name, Handler = handler });
    }

    public static void Shutdown()
    {
        // The handler is compared by reference with the recorded one, so a name that has since
        // been re-registered with a different handler is left alone.
        foreach (var write in views)
            if (write.View.TryGetTarget(out var view) && view != null
                && view.m_functions.TryGetValue(StringExtensionMethods.GetStableHashCode(write.Name), out var handler) && handler == write.Handler)
                view.Unregister(write.Name);
        views.Clear();
        foreach (var row in routed)
            if (row.Item1.Contains(row.Item2) && row.Item1[row.Item2] == row.Item3) row.Item1.Remove(row.Item2);
        routed.Clear();
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    private static class Net
    {
        /// <summary>
        /// Runs after the other postfixes on Awake, so routed handlers they register are already
        /// present when the snapshot is taken.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            var router = ZRoutedRpc.instance;
            if (router == null) return;
            IDictionary methods = router.m_functions;
            foreach (var name in new[] { "saga.WoodCredit", "saga.WoodReport", "saga.WoodCallout",
                    "saga.FishCallout", "saga.FishAnnounce",
                    "saga.MineCallout", BossKillCredit.ReportRpc, BossKillCredit.CreditRpc })
            {
                var id = StringExtensionMethods.GetStableHashCode(name);
                if (methods.Contains(id)) routed.Add(Tuple.Create(methods, id, methods[id]));
            }
        }
    }
}
