/*
 * Grants boss-kill credit across a multiplayer session. The peer that owns a dead boss reports it,
 * the server checks the kill against the world object and sends credit to nearby players, and each
 * client checks that credit before applying it. A client sends its report over ReportRpc, while
 * the host calls Accept directly. Reports that match owner and prefab but are not yet accepted
 * wait in a bounded pending list that Poll drains. The seen set and the pending list are reset
 * whenever ZNet wakes, and both RPC handlers are registered at that point too.
 */
using System.Collections.Generic;
using HarmonyLib;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Powers;
using ZalraRia.Saga.Runtime.Adopted.Grindstone;

namespace ZalraRia.Saga.Runtime;

public static class BossKillCredit
{
	public const string ReportRpc = "saga.BossDeath";
	public const string CreditRpc = "saga.BossKill";
	/// <summary>
	/// How long a held report may wait, in unscaled seconds. A report held at time 100 has Until
	/// 103, so Drain drops it on any poll from 103 on.
	/// </summary>
	private const float WaitSeconds = 3f;
	/// <summary>
	/// Cap on held reports: once 32 are pending, further reports that need holding are ignored.
	/// </summary>
	private const int MaxPending = 32;
	/// <summary>
	/// Boss object IDs the server has already broadcast credit for. Accept and Drain both check and
	/// add to this set, so each ID is broadcast at most once until Clear runs.
	/// </summary>
	private static readonly HashSet<ZDOID> seen = new HashSet<ZDOID>();
	private static readonly List<Pending> pending = new List<Pending>();

	private sealed class Pending
	{
		public string Boss = "";
		public long Sender;
		public int Prefab;
		public ZDOID Id;
		public UnityEngine.Vector3 Position;
		/// <summary>
		/// Unscaled time from which Drain discards this entry.
		/// </summary>
		public float Until;
	}

	[HarmonyPatch(typeof(ZNet), "Awake")]
	private static class NetAwake
	{
		static void Postfix()
		{
			// Resets first, so IDs and held reports from an earlier session never carry into the
			// new one.
			Clear();
			ZRoutedRpc.instance?.Register<ZPackage>(ReportRpc, OnReport);
			ZRoutedRpc.instance?.Register<ZPackage>(CreditRpc, OnCredit);
		}
	}

	public static void Clear()
	{
		seen.Clear();
		pending.Clear();
	}

	public static void Poll()
	{
		try { Drain(); }
		catch (System.Exception e) { NativeSaga.Report(e, "boss credit"); }
	}

	public static void Report(global::Character character)
	{
		try { ReportInner(character); }
		catch (System.Exception e) { NativeSaga.Report(e, "boss credit"); }
	}

	private static void ReportInner(global::Character character)
	{
		// Only the peer that owns a valid network view reports, so the report comes from the peer
		// controlling the boss.
		if (!NativeSaga.Active("powers") || character == null || character.m_nview == null ||
			!character.m_nview.IsValid() || !character.m_nview.IsOwner()) return;
		if (character.GetHealth() > 0f) return;
		ZDO zdo = character.m_nview.GetZDO();
		if (zdo == null) return;
		string prefab = Utils.GetPrefabName(character.gameObject);
		int hash = StringExtensionMethods.GetStableHashCode(prefab);
		// The ZDO's prefab must equal the hash of the object's own prefab name, so the server
		// later checks the same kind of object.
		if (zdo.GetPrefab() != hash) return;
		string boss;
		if (!NativePowers.KnownBossPrefab(prefab, out boss)) return;
		ZDOID id = zdo.m_uid;
		UnityEngine.Vector3 position = character.transform.position;
		var net = ZNet.instance;
		var routed = ZRoutedRpc.instance;
		if (net == null || routed == null) return;
		// On the host the report needs no network hop, so it is accepted directly with the host's
		// own UID as sender.
		if (net.IsServer())
		{
			Accept(ZNet.GetUID(), hash, id, position);
			return;
		}
		// A client with no server peer (UID 0) has nowhere to send, so the report is dropped.
		long peer = net.GetServerPeer()?.m_uid ?? 0L;
		if (peer == 0) return;
		// Field order must match the reads in OnReport: prefab hash, object ID, then position.
		var pkg = new ZPackage();
		pkg.Write(hash);
		pkg.Write(id);
		pkg.Write(position);
		routed.InvokeRoutedRPC(peer, ReportRpc, pkg);
	}

	private static void OnReport(long sender, ZPackage pkg)
	{
		try
		{
			int prefab = pkg.ReadInt();
			ZDOID id = pkg.ReadZDOID();
			UnityEngine.Vector3 position = pkg.ReadVector3();
			Accept(sender, prefab, id, position);
		}
		catch (System.Exception e) { NativeSaga.Report(e, "boss credit"); }
	}

	/// <summary>
	/// Checks a report against the server's ZDO. The sender must own it, its prefab must match a
	/// known boss hash, and its health must be zero or less, with ServerAccepts combining these. On
	/// success the ID is marked seen, any held copy is removed and credit is broadcast. A report
	/// that is owned and has the right prefab but is not accepted yet is held so Drain can re-check
	/// it.
	/// </summary>
	private static void Accept(long sender, int prefab, ZDOID id, UnityEngine.Vector3 pos)
	{
		var net = ZNet.instance;
		if (net == null || !net.IsServer() || id.IsNone() || seen.Contains(id)) return;
		ZDO zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
		if (zdo == null || !zdo.IsValid()) return;
		bool owned = zdo.GetOwner() == sender;
		string boss = "";
		bool prefabOk = zdo.GetPrefab() == prefab && NativePowers.KnownBossHash(prefab, out boss);
		// A missing health value defaults to 1, so an object with no stored health counts as
		// alive.
		bool dead = zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f;
		if (BossKillRules.ServerAccepts(owned, prefabOk, dead, true))
		{
			seen.Add(id);
			Forget(id);
			Broadcast(boss, id, pos);
		}
		else if (owned && prefabOk)
		{
			Hold(sender, prefab, boss, id, pos);
		}
	}

	private static void Hold(long sender, int prefab, string boss, ZDOID id, UnityEngine.Vector3 pos)
	{
		// Keeps one held entry per object; a repeated report keeps the first entry and its
		// deadline.
		for (int i = 0; i < pending.Count; i++)
			if (pending[i].Id.Equals(id)) return;
		if (pending.Count >= MaxPending) return;
		pending.Add(new Pending { Sender = sender, Prefab = prefab, Boss = boss, Id = id,
			Position = pos, Until = UnityEngine.Time.unscaledTime + WaitSeconds });
	}

	/// <summary>
	/// Re-checks held reports on each poll, walking backwards so RemoveAt does not skip entries.
	/// Entries already seen or past their deadline are dropped, and the whole list is cleared when
	/// the powers module is inactive.
	/// </summary>
	private static void Drain()
	{
		if (ZNet.instance == null || !ZNet.instance.IsServer() || pending.Count == 0) return;
		if (!NativeSaga.Active("powers")) { pending.Clear(); return; }
		float now = UnityEngine.Time.unscaledTime;
		for (int i = pending.Count - 1; i >= 0; i--)
		{
			Pending p = pending[i];
			if (seen.Contains(p.Id) || now >= p.Until) { pending.RemoveAt(i); continue; }
			// If the boss object is gone from ZDOMan, ownership and death are treated as met and
			// only the boss name is checked. The entry is removed whether or not credit is sent.
			ZDO zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(p.Id);
			if (zdo == null || !zdo.IsValid())
			{
				if (BossKillRules.ServerAccepts(true, NativePowers.IsKnownBoss(p.Boss), true, true))
				{
					seen.Add(p.Id);
					Broadcast(p.Boss, p.Id, p.Position);
				}
				pending.RemoveAt(i);
				continue;
			}
			bool owned = zdo.GetOwner() == p.Sender;
			bool prefabOk = zdo.GetPrefab() == p.Prefab && NativePowers.IsKnownBoss(p.Boss);
			bool dead = zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f;
			// An entry that is still owned and has the right prefab, but is not accepted, stays
			// for the next poll; losing either condition drops it.
			if (BossKillRules.ServerAccepts(owned, prefabOk, dead, true))
			{
				seen.Add(p.Id);
				Broadcast(p.Boss, p.Id, p.Position);
				pending.RemoveAt(i);
			}
			else if (!owned || !prefabOk)
			{
				pending.RemoveAt(i);
			}
		}
	}

	private static void Forget(ZDOID id)
	{
		for (int i = pending.Count - 1; i >= 0; i--)
			if (pending[i].Id.Equals(id)) pending.RemoveAt(i);
	}

	/// <summary>
	/// Gathers players with position and alive state: the host's own player first, then each listed
	/// player whose character ZDO is valid and has a nonzero player ID, skipping IDs already added.
	/// Credit goes only to the IDs KillCredit.Eligible returns for this position and range, and
	/// only when a nonzero peer is known for that ID.
	/// </summary>
	private static void Broadcast(string boss, ZDOID id, UnityEngine.Vector3 pos)
	{
		var routed = ZRoutedRpc.instance;
		if (routed == null || string.IsNullOrEmpty(boss)) return;
		// Falls back to the setting's default when config is not bound.
		float range = Plugin.Settings == null
			? SagaSettings.Powers.KillCreditRange.Default : Plugin.Settings.Get(SagaSettings.Powers.KillCreditRange);
		var candidates = new List<CreditCandidate>();
		var peerById = new Dictionary<long, long>();
		var known = new HashSet<long>();
		Player local = Player.m_localPlayer;
		if (local != null)
		{
			UnityEngine.Vector3 p = local.transform.position;
			candidates.Add(new CreditCandidate(local.GetPlayerID(), p.x, p.y, p.z, !local.IsDead()));
			peerById[local.GetPlayerID()] = ZNet.GetUID();
			known.Add(local.GetPlayerID());
		}
		if (ZNet.instance != null && ZDOMan.instance != null)
		{
			foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
			{
				ZDOID characterId = info.m_characterID;
				if (characterId.IsNone()) continue;
				ZDO playerZdo = ZDOMan.instance.GetZDO(characterId);
				if (playerZdo == null || !playerZdo.IsValid()) continue;
				long playerId = playerZdo.GetLong(ZDOVars.s_playerID, 0L);
				if (playerId == 0) continue;
				if (!known.Add(playerId)) continue;
				UnityEngine.Vector3 position = playerZdo.GetPosition();
				bool alive = playerZdo.GetFloat(ZDOVars.s_health, 1f) > 0f;
				candidates.Add(new CreditCandidate(playerId, position.x, position.y, position.z, alive));
				// The character ZDO's owner is used as the peer that receives the credit packet.
				long peer = playerZdo.GetOwner();
				if (peer != 0) peerById[playerId] = peer;
			}
		}
		foreach (long playerId in KillCredit.Eligible(pos.x, pos.y, pos.z, range, candidates))
		{
			long peer;
			if (!peerById.TryGetValue(playerId, out peer) || peer == 0) continue;
			// Field order must match OnCredit: boss name, object ID, then position.
			var pkg = new ZPackage();
			pkg.Write(boss);
			pkg.Write(id);
			pkg.Write(pos);
			routed.InvokeRoutedRPC(peer, CreditRpc, pkg);
		}
	}

	/// <summary>
	/// Client-side gate, combined by ClientAccepts: the sender must be the server peer, the boss
	/// name must be known, the local player must be in range of the kill, and the ID must not have
	/// been credited before.
	/// </summary>
	private static void OnCredit(long sender, ZPackage pkg)
	{
		try
		{
			string boss = pkg.ReadString();
			ZDOID id = pkg.ReadZDOID();
			UnityEngine.Vector3 pos = pkg.ReadVector3();
			bool known = NativePowers.IsKnownBoss(boss);
			bool novel = !NativePowers.AlreadyCredited(id);
			if (!BossKillRules.ClientAccepts(sender == ServerPeer(), known, InRange(pos), novel)) return;
			NativePowers.ApplyKill(boss, id);
		}
		catch (System.Exception e) { NativeSaga.Report(e, "boss credit"); }
	}

	/// <summary>
	/// Reuses KillCredit.Eligible with the local player as the only candidate. Returns false when
	/// there is no living local player or no bound settings.
	/// </summary>
	private static bool InRange(UnityEngine.Vector3 pos)
	{
		Player local = Player.m_localPlayer;
		if (local == null || local.IsDead() || Plugin.Settings == null) return false;
		UnityEngine.Vector3 p = local.transform.position;
		float range = Plugin.Settings.Get(SagaSettings.Powers.KillCreditRange);
		return KillCredit.Eligible(pos.x, pos.y, pos.z, range,
			new[] { new CreditCandidate(local.GetPlayerID(), p.x, p.y, p.z, true) }).Count > 0;
	}

	/// <summary>
	/// On the host this is the process's own UID; it is 0 when there is no network or no server
	/// peer.
	/// </summary>
	private static long ServerPeer()
	{
		var net = ZNet.instance;
		if (net == null) return 0L;
		if (net.IsServer()) return ZNet.GetUID();
		ZNetPeer peer = net.GetServerPeer();
		return peer == null ? 0L : peer.m_uid;
	}
}
