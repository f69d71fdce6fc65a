/*
 * Turns a backstab that native damage code reports as successful into a single Sneak skill award
 * for the attacking player, routed through the authority. On a client that owns the victim,
 * ObserveSuccessfulBackstab builds a receipt and queues it as an observation request. On the
 * authority, Observe or a direct local call runs Admit, which checks the session, the victim's
 * owner and the attacker's peer, records the receipt and queues a delivery to that peer. The
 * attacker's machine handles the delivery in Receive, admits the receipt again on its side and
 * raises the skill. Both directions share the pending table, which Tick retries and Refresh clears
 * whenever the world, session, generation or local player changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Saga.Runtime.Adopted.Grindstone;
using ZalraRia.Saga.Skills;
using UnityEngine;

namespace ZalraRia.Saga.Runtime
{
    /// <summary>
    /// Admits each native success-only victim fact once and credits the verified
    /// owning actor through SAGA-owned work.
    /// </summary>
    public static class BackstabCredit
    {
        /// <summary>
        /// Observation requests go to the authority under ObserveId; credit deliveries go from the
        /// authority to the attacker's peer under CreditId.
        /// </summary>
        private const string ObserveId = "cyribex.saga.backstab_observed";
        private const string CreditId = "cyribex.saga.backstab_credit";
        /// <summary>
        /// The cap is shared by observations and deliveries. Beyond it, new observations are
        /// refused with a diagnosis and the authority reports no capacity to receipts.Admit.
        /// </summary>
        private const int PendingLimit = 32;
        /// <summary>
        /// The admission record is consulted on both sides, and Refresh resets it for each new
        /// world and session pair.
        /// </summary>
        private static readonly BackstabReceipts receipts = new BackstabReceipts();
        /// <summary>
        /// Outstanding sends, keyed by the receipt's event id and compared ordinally.
        /// </summary>
        private static readonly Dictionary<string, Pending> pending =
            new Dictionary<string, Pending>(StringComparer.Ordinal);
        /// <summary>
        /// Monotonic clock that gives Now in seconds, used for retry spacing and the 30 second
        /// limit.
        /// </summary>
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static IDisposable operation;
        private static IDisposable command;
        /// <summary>
        /// world, epoch, generation and actor hold the last seen session values and local player;
        /// Refresh compares the current ones against them to decide when pending work is stale.
        /// </summary>
        private static long world;
        private static string epoch = "";
        private static long generation;
        /// <summary>
        /// Limits the warning to one per world and session pair.
        /// </summary>
        private static bool diagnosed;
        private static Player actor;

        /// <summary>
        /// One outstanding send. Delivery false means a client observation heading to the
        /// authority; Delivery true means an authority delivery to Peer.
        /// </summary>
        private sealed class Pending
        {
            internal BackstabReceipt Receipt;
            internal bool Delivery;
            internal string Peer = "";
            /// <summary>
            /// The session generation at creation; Tick drops the item once the generation moves.
            /// </summary>
            internal long Generation;
            /// <summary>
            /// Started bounds the item's lifetime at 30 seconds, Next is the earliest resubmit
            /// time, and Attempts caps sends at three.
            /// </summary>
            internal double Started;
            internal double Next;
            internal int Attempts;
            internal CancellationTokenSource Cancel = new CancellationTokenSource();
            internal Task<OperationResult<bool>> Task;
        }

        private sealed class Codec : IOperationCodec<BackstabReceipt, bool>
        {
            public byte[] EncodeRequest(BackstabReceipt value) => value.Encode();
            public BackstabReceipt DecodeRequest(byte[] bytes) => BackstabReceipt.Decode(bytes);

            public byte[] EncodeReply(bool value) => new[] { (byte)(value ? 1 : 0) };

            public bool DecodeReply(byte[] bytes)
            {
                // Only a single byte of 0 or 1 is valid. {1} gives true and {0} gives false, while
                // an empty array or {2} throws.
                if (bytes.Length != 1 || (bytes[0] != 0 && bytes[0] != 1))
                    throw new FormatException("Backstab reply.");
                return bytes[0] == 1;
            }
        }

        private static SessionSnapshot Session => Cyribex.Crucible.Plugin.Services.Sessions.Current;
        private static double Now => clock.Elapsed.TotalSeconds;
        private static bool Active => Plugin.Ready && NativeSaga.SneakEffectsActive;

        private static void Diagnose(string reason)
        {
            // At most one warning is logged until Refresh clears the flag for a new world or
            // session; later reasons are dropped.
            if (diagnosed) return;
            diagnosed = true;
            NativeSaga.Log.LogWarning("Backstab credit refused: " + reason +
                ". Native damage is unchanged; credit qualification remains incomplete.");
        }

        public static void ProducerRejected(string reason) =>
            Diagnose("producer disabled: " + reason);

        public static void Initialize(ProductRegistration registration)
        {
            operation = Cyribex.Crucible.Plugin.Services.Operations
                .Register<BackstabReceipt, bool>(registration,
                    new OperationDescriptor(ObserveId, new Version(1, 0)), new Codec(), Observe, null);
            try
            {
                command = Cyribex.Crucible.Plugin.Services.PeerCommands
                    .Register<BackstabReceipt, bool>(registration,
                        new OperationDescriptor(CreditId, new Version(1, 0)), new Codec(), Receive);
            }
            catch
            {
                // If the command registration fails, the already registered operation is disposed
                // so no handler stays half registered, and the error is rethrown.
                operation.Dispose(); operation = null; throw;
            }
        }

        private static ZDOID Victim(BackstabReceipt r) => new ZDOID(r.VictimUser, r.VictimId);
        private static ZDOID Attacker(BackstabReceipt r) => new ZDOID(r.AttackerUser, r.AttackerId);
        private static string Peer(long id) =>
            id.ToString(CultureInfo.InvariantCulture);

        private static bool MatchingSession(BackstabReceipt r) =>
            Session.AuthorityReady && r.World == Session.WorldId && r.Epoch == Session.SessionId;

        /// <summary>
        /// Resolves the peer that should receive the credit. The attacker ZDO must be valid, carry
        /// the receipt's player id and use a prefab with a Player component. If the local player is
        /// that attacker and this machine owns its ZDO, the local UID is used. Otherwise the first
        /// ready, connected peer is chosen whose character is the attacker, whose UID owns the ZDO,
        /// and whose player id is unset or matches.
        /// </summary>
        private static bool AttackerPeer(BackstabReceipt r, out string peerId)
        {
            peerId = "";
            ZNet net = ZNet.instance;
            ZDO attackerZdo = ZDOMan.instance?.GetZDO(Attacker(r));
            if (net == null || attackerZdo == null || !attackerZdo.IsValid() ||
                attackerZdo.GetLong(ZDOVars.s_playerID, 0L) != r.Player)
                return false;
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(attackerZdo.GetPrefab()) : null;
            if (!prefab || !prefab.GetComponent<Player>())
                return false;
            Player local = Player.m_localPlayer;
            if (local != null && local.m_nview != null && local.m_nview.IsValid() &&
                local.m_nview.IsOwner() && local.GetZDOID() == Attacker(r) &&
                local.GetPlayerID() == r.Player && attackerZdo.GetOwner() == ZNet.GetUID())
            {
                peerId = Peer(ZNet.GetUID());
                return true;
            }
            foreach (ZNetPeer peer in net.GetPeers())
            {
                if (peer.IsReady() && peer.m_rpc.IsConnected() &&
                    peer.m_characterID == Attacker(r) && peer.m_uid == attackerZdo.GetOwner() &&
                    (peer.m_playerID == 0L || peer.m_playerID == r.Player))
                {
                    peerId = Peer(peer.m_uid);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Confirms the victim as reported: its ZDO is owned by the sender, the sender is the
        /// receipt's recorded owner, the prefab hash matches, and the prefab has both Character and
        /// BaseAI components.
        /// </summary>
        private static bool LiveSource(BackstabReceipt r, long sender)
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(Victim(r));
            if (zdo == null || !zdo.IsValid() || zdo.GetOwner() != sender || sender != r.Owner ||
                zdo.GetPrefab() != r.Prefab) return false;
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(r.Prefab) : null;
            return prefab && prefab.GetComponent<Character>() && prefab.GetComponent<BaseAI>();
        }

        private static bool QueueDelivery(BackstabReceipt receipt, string peer)
        {
            Pending existing;
            // An existing entry counts as success only when it is already a delivery of the same
            // receipt to the same peer. A resent observation therefore reuses the queued delivery
            // instead of adding a second one; any other clash fails.
            if (pending.TryGetValue(receipt.Event, out existing))
                return existing.Delivery && existing.Receipt.Same(receipt) && existing.Peer == peer;
            if (pending.Count >= PendingLimit) return false;
            pending.Add(receipt.Event, new Pending
            {
                Receipt = receipt, Delivery = true, Peer = peer,
                Generation = Session.Generation, Started = Now
            });
            return true;
        }

        private static bool Admit(BackstabReceipt receipt, long sender)
        {
            if (!Active || !Session.IsAuthority || !MatchingSession(receipt) ||
                sender != receipt.Owner || !AttackerPeer(receipt, out string peer))
                return false;
            // A receipt that is already recorded counts as sourced even when the victim ZDO no
            // longer checks out, so a resend can still be matched.
            bool source = receipts.Contains(receipt) || LiveSource(receipt, sender);
            // An event that is already pending needs no new slot; otherwise the table must be
            // below 32 entries.
            bool capacity = pending.ContainsKey(receipt.Event) || pending.Count < PendingLimit;
            BackstabAdmission admission = receipts.Admit(receipt, Session.WorldId,
                Session.SessionId, source && capacity, Now, false);
            // Duplicate is accepted so a client whose first acknowledgement was lost can resend and
            // still get success.
            if (admission != BackstabAdmission.Accepted && admission != BackstabAdmission.Duplicate)
            {
                Diagnose("authority " + admission);
                return false;
            }
            return QueueDelivery(receipt, peer);
        }

        /// <summary>
        /// Authority handler for observation requests. Local calls are refused because the
        /// authority admits its own observations directly in ObserveSuccessfulBackstab. The sender
        /// id must parse as a long, since Admit compares it with the receipt's victim owner.
        /// </summary>
        private static OperationExecution<bool> Observe(AuthorityContext context,
            BackstabReceipt receipt)
        {
            Refresh();
            if (context.IsLocal || context.Session.WorldId != receipt.World ||
                context.Session.SessionId != receipt.Epoch ||
                !long.TryParse(context.SenderId, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out long sender) ||
                !Admit(receipt, sender))
                return OperationExecution<bool>.Rejected("BackstabObservationRejected");
            context.MarkDecisionMade();
            // A true reply is what Tick on the sending client treats as acknowledged.
            return OperationExecution<bool>.Success(true);
        }

        /// <summary>
        /// Attacker-side handler for credit deliveries. It accepts only a server-verified command
        /// addressed to this machine's UID whose receipt names the local player's id and character.
        /// </summary>
        private static OperationExecution<bool> Receive(PeerCommandContext context,
            BackstabReceipt receipt)
        {
            Refresh();
            Player local = Player.m_localPlayer;
            if (!Active || !MatchingSession(receipt) || !context.ServerConnectionVerified ||
                context.LocalPeerId != Peer(ZNet.GetUID()) ||
                context.Session.WorldId != receipt.World || context.Session.SessionId != receipt.Epoch ||
                !NativeDodging.Owned(local) || local.GetPlayerID() != receipt.Player ||
                local.GetZDOID() != Attacker(receipt))
                return OperationExecution<bool>.Rejected("BackstabCreditRejected");
            BackstabAdmission admission = receipts.Admit(receipt, Session.WorldId,
                Session.SessionId, true, Now, true);
            // A duplicate means this credit was already applied. It succeeds again without raising
            // the skill a second time, so the authority stops resending.
            if (admission == BackstabAdmission.Duplicate)
                return OperationExecution<bool>.Success(true);
            if (admission != BackstabAdmission.Accepted)
            {
                Diagnose("receiver " + admission);
                return OperationExecution<bool>.Rejected("BackstabCredit" + admission);
            }
            // The admission is already recorded before the skill is raised. A throw while raising
            // therefore returns RecoveryRequired rather than allowing a fresh admission.
            context.MarkDecisionMade();
            try
            {
                float amount = NativeSaga.BackstabExperience;
                // The skill is raised only when the configured amount is positive.
                if (amount > 0f) local.RaiseSkill(global::Skills.SkillType.Sneak, amount);
                return OperationExecution<bool>.Success(true);
            }
            catch (Exception exception)
            {
                Diagnose("consumer " + exception.GetType().Name);
                return OperationExecution<bool>.RecoveryRequired();
            }
        }

        /// <summary>
        /// Called from inside Character.RPC_Damage after the native backstab stamp, with the
        /// damaged character and the method's first Character local. The whole body is guarded so
        /// no exception escapes into the native damage path. Only the machine that owns the
        /// victim's view creates a receipt, and each call gets a fresh event id from a hyphen-free
        /// GUID.
        /// </summary>
        public static void ObserveSuccessfulBackstab(Character victim, Character attacker)
        {
            try
            {
                if (!Active || !Session.AuthorityReady || !(attacker is Player character) ||
                    victim == null || character.GetPlayerID() == 0L) return;
                ZNetView victimView = victim.m_nview, attackerView = character.m_nview;
                if (victimView == null || !victimView.IsValid() || !victimView.IsOwner() ||
                    attackerView == null || !attackerView.IsValid()) return;
                Refresh();
                ZDO victimZDO = victimView.GetZDO();
                ZDOID victimId = victimZDO.m_uid, attackerId = attackerView.GetZDO().m_uid;
                BackstabReceipt receipt = new BackstabReceipt(Session.WorldId, Session.SessionId,
                    victimId.UserID, victimId.ID, victimZDO.GetPrefab(), victimZDO.GetOwner(),
                    attackerId.UserID, attackerId.ID, character.GetPlayerID(), Guid.NewGuid().ToString("N"));
                // The authority skips the network hop and admits with its own UID as sender. It
                // must also own the victim ZDO for Admit's owner check to pass.
                if (Session.IsAuthority)
                {
                    if (victimZDO.GetOwner() != ZNet.GetUID() || !Admit(receipt, ZNet.GetUID()))
                        Diagnose("local success admission");
                    return;
                }
                // Clients queue an observation and send it at once; Tick handles the reply and any
                // retries.
                if (pending.Count >= PendingLimit)
                {
                    Diagnose("pending capacity"); return;
                }
                Pending item = new Pending { Receipt = receipt, Generation = Session.Generation, Started = Now };
                pending.Add(receipt.Event, item);
                Submit(item);
            }
            catch (Exception exception)
            {
                Diagnose("native success capture " + exception.GetType().Name);
            }
        }

        /// <summary>
        /// Counts the attempt and sets the next allowed send one second later before starting the
        /// task, so Tick spaces retries at least a second apart. Deliveries go to the stored peer
        /// under CreditId, keyed by the event id; observations invoke ObserveId on the authority. A
        /// throw while starting drops the item.
        /// </summary>
        private static void Submit(Pending item)
        {
            try
            {
                item.Attempts++; item.Next = Now + 1.0;
                item.Task = item.Delivery
                    ? Cyribex.Crucible.Plugin.PeerCommandClient.SendAsync<BackstabReceipt, bool>(item.Peer,
                        CreditId, item.Receipt.Event, item.Receipt, item.Cancel.Token)
                    : Cyribex.Crucible.Plugin.RequestClient.InvokeAsync<BackstabReceipt, bool>(ObserveId,
                        item.Receipt, item.Cancel.Token);
            }
            catch (Exception exception)
            {
                Diagnose("transport submission " + exception.GetType().Name);
                Remove(item.Receipt.Event);
            }
        }

        /// <summary>
        /// Removes the item, then cancels and disposes its token. A still-running task gets a
        /// fault-only continuation that reads its exception, so a later fault counts as observed.
        /// </summary>
        private static void Remove(string id)
        {
            if (!pending.TryGetValue(id, out Pending value)) return;
            pending.Remove(id);
            value.Cancel.Cancel(); value.Cancel.Dispose();
            if (value.Task != null)
                _ = value.Task.ContinueWith(task => { _ = task.Exception; },
                    TaskContinuationOptions.OnlyOnFaulted);
        }

        private static void CancelAll()
        {
            // Keys are copied first because Remove edits the dictionary.
            foreach (string id in pending.Keys.ToArray()) Remove(id);
        }

        /// <summary>
        /// A new world or session cancels everything, resets the receipts to that pair and re-arms
        /// the one-time warning. A new generation or a changed local player cancels pending work
        /// but keeps the receipts.
        /// </summary>
        private static void Refresh()
        {
            SessionSnapshot current = Session;
            if (world != current.WorldId || epoch != current.SessionId)
            {
                CancelAll(); world = current.WorldId; epoch = current.SessionId;
                receipts.Session(world, epoch); diagnosed = false;
            }
            if (generation != current.Generation || actor != Player.m_localPlayer)
            {
                CancelAll(); generation = current.Generation; actor = Player.m_localPlayer;
            }
        }

        /// <summary>
        /// Worked case: a send at t=0 sets Attempts to 1 and Next to 1.0. If it completes
        /// unsuccessfully at 0.3, the task slot is cleared and the item resubmits at t≥1.0, then
        /// again after that. After the third unsuccessful completion the item is dropped. An item
        /// whose task is still running at 30 seconds is dropped by the timeout check.
        /// </summary>
        public static void Tick()
        {
            Refresh();
            // Without an active feature and a ready authority nothing can complete, so all pending
            // work is dropped.
            if (!Active || !Session.AuthorityReady) { CancelAll(); return; }
            foreach (Pending item in pending.Values.ToArray())
            {
                if (item.Generation != Session.Generation || !MatchingSession(item.Receipt))
                { Remove(item.Receipt.Event); continue; }
                if (item.Task != null && item.Task.IsCompleted)
                {
                    Task<OperationResult<bool>> task = item.Task; item.Task = null;
                    // Only a completed task in state Success with a true reply counts as
                    // acknowledged. Rejections, faults and cancellations fall through to the retry
                    // limits.
                    if (task.Status == TaskStatus.RanToCompletion &&
                        task.Result.State == OperationState.Success && task.Result.Reply)
                    { Remove(item.Receipt.Event); continue; }
                    // Reading Exception marks the fault as observed.
                    if (task.IsFaulted) _ = task.Exception;
                    if (item.Attempts >= 3 || Now - item.Started >= 30.0)
                    {
                        Diagnose(item.Delivery ? "delivery not acknowledged"
                            : "success admission not acknowledged");
                        Remove(item.Receipt.Event); continue;
                    }
                }
                if (Now - item.Started >= 30.0)
                { Diagnose("pending success timed out"); Remove(item.Receipt.Event); }
                else if (item.Task == null && Now >= item.Next) Submit(item);
            }
        }

        public static void Shutdown()
        {
            // Pending work is cancelled before the two handlers are disposed.
            CancelAll();
            command?.Dispose(); command = null;
            operation?.Dispose(); operation = null;
            actor = null;
        }
    }
}
