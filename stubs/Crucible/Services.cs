// Stand-in for the maker's framework "Crucible", written from Saga's calls alone; not the real
// library. Product registration and capabilities, sessions, and operations and peer commands
// routed in this one process to the handler registered for their id, through their codecs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRia.Cyribex.Crucible
{
    public enum MultiplayerPolicy { Symmetric }

    public sealed class ProductMetadata
    {
        public ProductMetadata(string id, string name, Version version, Version protocol, Version minimumProtocol,
            MultiplayerPolicy policy, string family)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
        }

        public string Id { get; }
    }

    public sealed class ProductCapability
    {
        internal ProductCapability(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    /// <summary>What Plugin.Services holds: the registered products, their capabilities, and the
    /// operation and peer command tables.</summary>
    public sealed class ProductServices
    {
        internal readonly Dictionary<string, ProductRegistration> products = new Dictionary<string, ProductRegistration>(StringComparer.Ordinal);
        readonly Dictionary<string, ProductCapability> capabilities = new Dictionary<string, ProductCapability>(StringComparer.Ordinal);

        public OperationTable<AuthorityContext> Operations { get; } = new OperationTable<AuthorityContext>();
        public OperationTable<PeerCommandContext> PeerCommands { get; } = new OperationTable<PeerCommandContext>();
        public SessionService Sessions { get; } = new SessionService();
        /// <summary>Every capability a registered product offers, by name.</summary>
        public IReadOnlyDictionary<string, ProductCapability> Capabilities => capabilities;

        public ProductRegistration Register(ProductMetadata metadata)
        {
            if (metadata == null) throw new ArgumentNullException(nameof(metadata));
            if (!Plugin.IsReady) throw new InvalidOperationException("Crucible is not ready.");
            if (products.ContainsKey(metadata.Id)) throw new InvalidOperationException("Product already registered: " + metadata.Id);
            var registration = new ProductRegistration(this, metadata);
            products.Add(metadata.Id, registration);
            return registration;
        }

        internal void Add(ProductCapability capability)
        {
            if (capabilities.ContainsKey(capability.Name)) throw new InvalidOperationException("Capability already offered: " + capability.Name);
            capabilities.Add(capability.Name, capability);
        }

        internal void Remove(ProductRegistration registration)
        {
            foreach (string name in registration.capabilities) capabilities.Remove(name);
            registration.capabilities.Clear();
            if (products.TryGetValue(registration.Metadata.Id, out var current) && current == registration)
                products.Remove(registration.Metadata.Id);
        }
    }

    public sealed class ProductRegistration : IDisposable
    {
        readonly ProductServices services;
        internal readonly List<string> capabilities = new List<string>();

        internal ProductRegistration(ProductServices services, ProductMetadata metadata)
        {
            this.services = services;
            Metadata = metadata;
        }

        public ProductMetadata Metadata { get; }
        public bool Disposed { get; private set; }

        public void AddCapability(string name, Version version, object value)
        {
            if (Disposed) throw new ObjectDisposedException(Metadata.Id);
            services.Add(new ProductCapability(name, value));
            capabilities.Add(name);
        }

        public void Dispose()
        {
            if (Disposed) return;
            Disposed = true;
            services.Remove(this);
        }
    }

    public sealed class OperationDescriptor
    {
        public OperationDescriptor(string id, Version version)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
        }

        public string Id { get; }
    }

    public interface IOperationCodec<TRequest, TReply>
    {
        byte[] EncodeRequest(TRequest request);
        TRequest DecodeRequest(byte[] bytes);
        byte[] EncodeReply(TReply value);
        TReply DecodeReply(byte[] bytes);
    }

    public enum OperationState
    {
        Success,
        Succeeded = Success,
        Rejected,
        RecoveryRequired,
        Failed
    }

    /// <summary>What the caller gets back, after the reply's round trip through the codec.</summary>
    public class OperationResult<T>
    {
        internal OperationResult(OperationState state, string code, T reply)
        {
            State = state;
            Code = code;
            Reply = reply;
        }

        public OperationState State { get; }
        public string Code { get; }
        public T Reply { get; }
    }

    /// <summary>What a handler returns.</summary>
    public sealed class OperationExecution<T> : OperationResult<T>
    {
        OperationExecution(OperationState state, string code, T reply) : base(state, code, reply) { }

        public static OperationExecution<T> Success(T reply) => new OperationExecution<T>(OperationState.Success, "", reply);
        public static OperationExecution<T> Rejected(string code) => new OperationExecution<T>(OperationState.Rejected, code, default);
        public static OperationExecution<T> RecoveryRequired() => new OperationExecution<T>(OperationState.RecoveryRequired, "RecoveryRequired", default);
    }

    public abstract class OperationContext
    {
        internal OperationContext(SessionSnapshot session) { Session = session; }

        public SessionSnapshot Session { get; }
        public bool DecisionMade { get; private set; }
        /// <summary>After this, a handler failure asks for recovery instead of counting as a
        /// plain failure.</summary>
        public void MarkDecisionMade() => DecisionMade = true;
    }

    /// <summary>Describes the request's sender to an operation handler. Here the sender is always
    /// this process: the host, which is the server and an admin.</summary>
    public sealed class AuthorityContext : OperationContext
    {
        internal AuthorityContext(SessionSnapshot session, string sender, bool local, bool admin) : base(session)
        {
            SenderId = sender;
            IsLocal = local;
            IsAdmin = admin;
        }

        public string SenderId { get; }
        public bool IsLocal { get; }
        public bool IsAdmin { get; }
    }

    /// <summary>Describes a peer command to its handler on the receiving peer.</summary>
    public sealed class PeerCommandContext : OperationContext
    {
        internal PeerCommandContext(SessionSnapshot session, string localPeer, bool verified) : base(session)
        {
            LocalPeerId = localPeer;
            ServerConnectionVerified = verified;
        }

        public string LocalPeerId { get; }
        /// <summary>True when the command came from the server; the host sends its own commands.</summary>
        public bool ServerConnectionVerified { get; }
    }

    /// <summary>Handlers registered by id; a registration's Dispose removes its handler.</summary>
    public sealed class OperationTable<TContext> where TContext : OperationContext
    {
        readonly Dictionary<string, Entry> handlers = new Dictionary<string, Entry>(StringComparer.Ordinal);

        sealed class Entry
        {
            internal object Codec;
            internal Delegate Handler;
        }

        public IDisposable Register<TRequest, TReply>(ProductRegistration registration, OperationDescriptor descriptor,
            IOperationCodec<TRequest, TReply> codec, Func<TContext, TRequest, OperationExecution<TReply>> handler,
            Func<TContext, TRequest, bool> admit = null)
        {
            if (registration == null || registration.Disposed) throw new InvalidOperationException("The product is not registered.");
            if (descriptor == null || codec == null || handler == null) throw new ArgumentNullException(descriptor == null ? nameof(descriptor) : codec == null ? nameof(codec) : nameof(handler));
            if (handlers.ContainsKey(descriptor.Id)) throw new InvalidOperationException("Operation already registered: " + descriptor.Id);
            var entry = new Entry { Codec = codec, Handler = handler };
            handlers.Add(descriptor.Id, entry);
            return new Lease(() => { if (handlers.TryGetValue(descriptor.Id, out var e) && e == entry) handlers.Remove(descriptor.Id); });
        }

        internal Task<OperationResult<TReply>> Dispatch<TRequest, TReply>(string id, TRequest request, TContext context,
            CancellationToken cancel)
        {
            if (cancel.IsCancellationRequested) return Task.FromCanceled<OperationResult<TReply>>(cancel);
            if (!Plugin.IsReady) return Failed<TReply>("CrucibleNotReady");
            if (id == null || !handlers.TryGetValue(id, out var entry)) return Failed<TReply>("UnknownOperation");
            if (!(entry.Codec is IOperationCodec<TRequest, TReply> codec)) return Failed<TReply>("WrongOperationTypes");
            // The request crosses as bytes, as it would on the wire, and so does the reply.
            byte[] wire = codec.EncodeRequest(request);
            OperationExecution<TReply> execution;
            try
            {
                TRequest received = codec.DecodeRequest(wire);
                execution = ((Func<TContext, TRequest, OperationExecution<TReply>>)entry.Handler)(context, received);
            }
            catch (Exception)
            {
                return context.DecisionMade
                    ? Task.FromResult(new OperationResult<TReply>(OperationState.RecoveryRequired, "HandlerFailed", default))
                    : Failed<TReply>("HandlerFailed");
            }
            if (execution == null) return Failed<TReply>("NoExecution");
            if (execution.State != OperationState.Success)
                return Task.FromResult(new OperationResult<TReply>(execution.State, execution.Code, default));
            TReply reply = codec.DecodeReply(codec.EncodeReply(execution.Reply));
            return Task.FromResult(new OperationResult<TReply>(OperationState.Success, "", reply));
        }

        static Task<OperationResult<TReply>> Failed<TReply>(string code)
            => Task.FromResult(new OperationResult<TReply>(OperationState.Failed, code, default));
    }

    sealed class Lease : IDisposable
    {
        Action release;
        internal Lease(Action release) { this.release = release; }
        public void Dispose() { release?.Invoke(); release = null; }
    }

    public enum SessionRole { Starting, Host, Client }

    public sealed class SessionSnapshot
    {
        internal SessionSnapshot(long generation, SessionRole role, long world, string session, string localPeer)
        {
            Generation = generation;
            Role = role;
            WorldId = world;
            SessionId = session;
            LocalPeerId = localPeer;
        }

        public long Generation { get; }
        public SessionRole Role { get; }
        public long WorldId { get; }
        public string SessionId { get; }
        public string LocalPeerId { get; }
        public bool IsAuthority => Role == SessionRole.Host;
        public bool AuthorityReady => Role != SessionRole.Starting;
        /// <summary>The host of a local world is an admin.</summary>
        public bool IsAdmin => IsAuthority;
    }

    /// <summary>Follows the game's network: each new ZNet is a new session generation.</summary>
    public sealed class SessionService
    {
        ZNet seen;
        long generation;
        string id = "";

        public SessionSnapshot Current
        {
            get
            {
                ZNet net = ZNet.instance;
                if (!ReferenceEquals(net, seen))
                {
                    seen = net;
                    generation++;
                    id = net == null ? "" : Guid.NewGuid().ToString("N");
                }
                if (net == null) return new SessionSnapshot(generation, SessionRole.Starting, 0L, "", "");
                return new SessionSnapshot(generation, net.IsServer() ? SessionRole.Host : SessionRole.Client,
                    net.GetWorldUID(), id, ZNet.GetUID().ToString(CultureInfo.InvariantCulture));
            }
        }
    }

    public sealed class RequestClient
    {
        /// <summary>Sends a request to the authority; the host is the authority, so it runs here.</summary>
        public Task<OperationResult<TReply>> InvokeAsync<TRequest, TReply>(string id, TRequest request, CancellationToken cancel)
        {
            SessionSnapshot session = Plugin.Session;
            var context = new AuthorityContext(session, session.LocalPeerId, true, session.IsAdmin);
            return Plugin.Services.Operations.Dispatch<TRequest, TReply>(id, request, context, cancel);
        }
    }

    public sealed class PeerCommandClient
    {
        /// <summary>Sends a command to one peer. Only this process's own peer is reachable here.</summary>
        public Task<OperationResult<TReply>> SendAsync<TRequest, TReply>(string peer, string id, string commandId,
            TRequest request, CancellationToken cancel)
        {
            SessionSnapshot session = Plugin.Session;
            if (cancel.IsCancellationRequested) return Task.FromCanceled<OperationResult<TReply>>(cancel);
            if (string.IsNullOrEmpty(commandId)) throw new ArgumentException("A command id is required.", nameof(commandId));
            if (!session.AuthorityReady || peer != session.LocalPeerId)
                return Task.FromResult(new OperationResult<TReply>(OperationState.Failed, "PeerUnavailable", default));
            var context = new PeerCommandContext(session, session.LocalPeerId, session.IsAuthority);
            return Plugin.Services.PeerCommands.Dispatch<TRequest, TReply>(id, request, context, cancel);
        }
    }
}
