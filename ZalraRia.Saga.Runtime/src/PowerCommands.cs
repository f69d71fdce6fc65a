/*
 * Registers a "saga" console command whose givekills and resetkills subcommands become
 * authority-checked operations, and delivers approved ones to the target player's client. Run
 * parses and validates the words, resolves a target, and starts an async request whose task is
 * queued in pending with the console arguments. Tick drains the finished tasks and writes each
 * outcome back to the console that issued it. Apply handles the request: it checks admin rights
 * and settings, then applies the command here or sends a "saga.PowerCommand" RPC, which Receive
 * accepts only from the server peer on the owning client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Powers;
using HarmonyLib;
using ZalraRia.Saga.Runtime.Adopted.Grindstone;

namespace ZalraRia.Saga.Runtime;
using Terminal = global::Terminal;

public static class PowerCommands
{
    /// <summary>
    /// Key used both to register the handler in Initialize and to invoke it in Run, so the two must
    /// stay identical.
    /// </summary>
    private const string Id = "meadworks.saga.power_command";
    private static IDisposable? operation;
    private static Terminal.ConsoleCommand? command;

    public static void Initialize(ProductRegistration registration)
    {
        operation = ZalraRia.Cyribex.Crucible.Plugin.Services!.Operations.Register(registration, new(Id, new(1, 0)), new Codec(), Apply);
    }

    /// <summary>
    /// Fallback for players with no Player object here: scans connected peers for a character ZDO
    /// with a matching stored player ID and a nonzero owner. Returns null when any networking
    /// singleton is missing.
    /// </summary>
    private static ZDO? KnownPlayer(long playerId)
    {
        var network = ZNet.instance;
        if (network == null || ZDOMan.instance == null || ZRoutedRpc.instance == null) return null;
        foreach (var peer in network.GetConnectedPeers())
        {
            var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (zdo is { } && zdo.IsValid() && zdo.GetLong(ZDOVars.s_playerID, 0L) == playerId && zdo.GetOwner() != 0L) return zdo;
        }

        return null;
    }

    private static OperationExecution<bool> Apply(AuthorityContext context, PowerCommand request)
    {
        // The rejection codes are plain text; Tick shows them through the command_rejected string.
        if (!context.IsAdmin || !NativeSaga.Active("powers") || !Plugin.Settings.Get(SagaSettings.Cheats.PowerCommands))
            return OperationExecution<bool>.Rejected("PowerCommandsBlocked");
        if (request.Boss != "all" && !NativePowers.BossNames.Contains(request.Boss))
            return OperationExecution<bool>.Rejected("UnknownBoss");
        var target = Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == request.Player);
        // A player whose network view is gone counts as absent, so the ZDO search below can still
        // find it.
        if (target != null && (target.m_nview == null || !target.m_nview.IsValid())) target = null;
        var remote = target == null ? KnownPlayer(request.Player) : null;
        // ThisMachine applies the command directly; any other allowed route sends an RPC, through
        // the player's view when a Player object exists, otherwise as a routed RPC to the ZDO's
        // owner.
        var route = PowerCommandRoute.Choose(target != null, target != null && target == Player.m_localPlayer, remote != null);
        if (route == PowerRoute.Unavailable) return OperationExecution<bool>.Rejected("PlayerUnavailable");
        // Reached only after every rejection check has passed.
        context.MarkDecisionMade();
        if (route == PowerRoute.ThisMachine) NativePowers.ApplyCommand(target!, request);
        else
        {
            var packet = new ZPackage(request.Encode());
            // Sent to the owner of the player's ZDO, the client that controls that character.
            if (target != null) target.m_nview.InvokeRPC(target.m_nview.GetZDO().GetOwner(), "saga.PowerCommand", packet);
            else ZRoutedRpc.instance.InvokeRoutedRPC(remote!.GetOwner(), remote.m_uid, "saga.PowerCommand", packet);
        }

        return OperationExecution<bool>.Success(true);
    }

    private sealed class Codec : IOperationCodec<PowerCommand, bool>
    {
        public byte[] EncodeRequest(PowerCommand request) => request.Encode();
        public PowerCommand DecodeRequest(byte[] bytes) => PowerCommand.Decode(bytes);
        public byte[] EncodeReply(bool value) => new[] { value ? (byte)1 : (byte)0 };
        /// <summary>
        /// A reply must be exactly one byte; 1 decodes to true and any other byte value to false.
        /// </summary>
        public bool DecodeReply(byte[] bytes) => bytes.Length == 1 ? bytes[0] == 1 : throw new FormatException("Power reply");
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    private static class Receive
    {
        private static void Postfix(Player __instance)
        {
            var view = __instance.m_nview;
            if (view == null || !view.IsValid()) return;
            view.Register<ZPackage>("saga.PowerCommand", (sender, packet) =>
            {
                // Accepts only on a client, only for its own owned local player, and only when the
                // sender is the server peer; packets from other peers are dropped.
                if (__instance != Player.m_localPlayer || !view.IsOwner() || ZNet.instance == null || ZNet.instance.IsServer() ||
                    ZNet.instance.GetServerPeer()?.m_uid != sender) return;
                try
                {
                    var request = PowerCommand.Decode(packet.GetArray());
                    // The ID check ignores a packet that reached a player other than the one named
                    // in the request.
                    if (request.Player == __instance.GetPlayerID()) NativePowers.ApplyCommand(__instance, request);
                }
                catch (Exception error)
                {
                    NativeSaga.Report(error, "power command");
                }
            });
            NativeRpcCleanup.Track(view, "saga.PowerCommand");
        }
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    private static class Register
    {
        /// <summary>
        /// Runs after Terminal.InitTerminal, once the command table exists.
        /// </summary>
        private static void Postfix() => EnsureCommand();
    }

    /// <summary>
    /// Called repeatedly: EnsureCommand retries until the command exists, and the loop walks a copy
    /// of pending because finished entries are removed during it.
    /// </summary>
    public static void Tick()
    {
        EnsureCommand();
        foreach (var entry in pending.ToArray())
        {
            if (!entry.Item1.IsCompleted) continue;
            pending.Remove(entry);
            if (entry.Item1.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
            {
                var result = entry.Item1.Result;
                entry.Item2.Context.AddString(result.State == OperationState.Succeeded ? SagaText.Text("command_updated") : SagaText.Format("command_rejected", result.Code));
            }
            else entry.Item2.Context.AddString(SagaText.Text("command_failed"));
        }
    }

    public static void Shutdown()
    {
        operation?.Dispose();
        operation = null;
        pending.Clear();
        // Removes "saga" only while the entry is still the instance created here, leaving any
        // other registration of that name in place.
        if (AccessTools.Field(typeof(Terminal), "commands")?.GetValue(null) is System.Collections.IDictionary commands && commands.Contains("saga") && commands["saga"] == command) commands.Remove("saga");
        command = null;
    }

    private static void EnsureCommand()
    {
        // The command is created at most once, and only after Terminal's static commands table can
        // be read by reflection.
        if (command == null && AccessTools.Field(typeof(Terminal), "commands")?.GetValue(null) is System.Collections.IDictionary)
            command = new Terminal.ConsoleCommand("saga", SagaText.Text("command_help"), Run);
    }

    private static void Run(Terminal.ConsoleEventArgs args)
    {
        try
        {
            var player = Player.m_localPlayer;
            if (player == null) { args.Context.AddString(SagaText.Text("command_no_player")); return; }
            var words = args.Args;
            // Word layout example: "saga givekills Eikthyr 5 Some Name" reads boss from words[2],
            // count from words[3] and the target from words[4] onward. "saga givekills Eikthyr"
            // uses count 1 and targets the local player.
            if (words.Length < 2 || words[1] == "powers") { args.Context.AddString(NativePowers.Summary(player)); return; }
            if (words[1] == "kills") { args.Context.AddString(NativePowers.KillSummary(player)); return; }
            if (words[1] != "givekills" && words[1] != "resetkills") { args.Context.AddString(SagaText.Text("command_unknown")); return; }
            // Returns with no message when the setting is off or TryUseCheat refuses.
            if (!Plugin.Settings.Get(SagaSettings.Cheats.PowerCommands) || !Plugin.Settings.TryUseCheat(SagaSettings.Cheats.PowerCommands)) return;
            var reset = words[1] == "resetkills";
            var boss = words.Length > 2 ? words[2] : "all";
            var amount = 1;
            var targetAt = 3;
            // For resetkills the target starts at words[3]; for givekills words[3] must be the
            // count, so "saga givekills Eikthyr Bob" fails to parse.
            if (!reset && words.Length > 3)
            {
                // NumberStyles.None accepts digits only, so "-3" or "+3" fails here rather than at
                // the range check.
                if (!int.TryParse(words[3], NumberStyles.None, CultureInfo.InvariantCulture, out amount))
                    throw new ArgumentException(SagaText.Text("command_whole_count"));
                targetAt = 4;
            }

            if (!reset && (amount < 1 || amount > 1000000)) throw new ArgumentException(SagaText.Text("command_count_range"));
            if (boss != "all" && !NativePowers.BossNames.Contains(boss)) throw new ArgumentException(SagaText.Format("command_unknown_boss", boss));
            var namedPlayers = words.Length > targetAt ? Player.GetAllPlayers().Where(p => p.GetPlayerName() == string.Join(" ", words.Skip(targetAt))).ToList() : null;
            // An exact player ID match wins; otherwise the joined name is used only when exactly
            // one player has it, so a shared name gives null.
            var target = words.Length <= targetAt ? player : Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerID().ToString(CultureInfo.InvariantCulture) == words[targetAt]) ?? (namedPlayers!.Count == 1 ? namedPlayers[0] : null);
            if (target == null) throw new ArgumentException(SagaText.Text("command_player_unavailable"));
            // resetkills sends amount 0, and the console arguments are queued with the task so
            // Tick can reply to the same console.
            pending.Add(new(ZalraRia.Cyribex.Crucible.Plugin.RequestClient.InvokeAsync<PowerCommand, bool>(Id, new PowerCommand(target.GetPlayerID(), boss, reset ? 0 : amount, reset), System.Threading.CancellationToken.None), args));
        }
        catch (Exception error)
        {
            args.Context.AddString(error.Message);
        }
    }

    private static readonly List<Tuple<System.Threading.Tasks.Task<OperationResult<bool>>, Terminal.ConsoleEventArgs>> pending = new();
}
