/*
 * Holds one backstab event as a receipt that cannot change after construction, converts it to and
 * from a fixed binary layout, and keeps a per-session ledger that admits receipts under a rate
 * limit and detects duplicates. The constructor is the only validation gate, and Decode builds its
 * result through it, so a decoded packet must pass the same rules as a receipt built in code.
 * BackstabReceipts stores the current world and epoch, a one-second call window and a map from
 * event id to receipt. A change of world or epoch in Session or Admit clears all of that state.
 */
using System;
using System.IO;
using System.Text;
namespace ZalraRia.Saga.Skills;
public sealed class BackstabReceipt
{
    /// <summary>
    /// Decode checks this limit before it reads anything. Without the epoch, a receipt takes 71
    /// bytes, and the epoch adds at most 512, so a valid receipt encodes to at most 583 bytes and
    /// always fits.
    /// </summary>
    public const int MaxBytes = 1024;
    /// <summary>
    /// The encoding writes no byte order mark and throws on invalid bytes instead of substituting
    /// characters, which lets Decode report bad text as a FormatException.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    public long World { get; }
    public string Epoch { get; }
    public long VictimUser { get; }
    public uint VictimId { get; }
    public int Prefab { get; }
    public long Owner { get; }
    public long AttackerUser { get; }
    public uint AttackerId { get; }
    public long Player { get; }
    public string Event { get; }

    /// <summary>
    /// Rejects any zero numeric field and a blank epoch. It also rejects an epoch longer than 128
    /// chars or 512 UTF-8 bytes, or one that holds NUL, CR or LF. The event id must be exactly the
    /// lowercase 32-hex "N" form of a non-empty Guid. The round-trip comparison rejects uppercase
    /// text, since "ABC…" parses but formats back as "abc…".
    /// </summary>
    public BackstabReceipt(
        long world, string? epoch, long victimUser, uint victimId, int prefab,
        long owner, long attackerUser, uint attackerId, long player, string? id)
    {
        if (world == 0 || string.IsNullOrWhiteSpace(epoch) || epoch.Length > 128 ||
            Utf8.GetByteCount(epoch) > 512 || epoch.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0 ||
            victimUser == 0 || victimId == 0 || prefab == 0 || owner == 0 ||
            attackerUser == 0 || attackerId == 0 || player == 0 ||
            !Guid.TryParseExact(id, "N", out Guid parsed) || parsed == Guid.Empty ||
            parsed.ToString("N") != id)
            throw new FormatException("Invalid backstab receipt.");
        World = world; Epoch = epoch!; VictimUser = victimUser; VictimId = victimId;
        Prefab = prefab; Owner = owner; AttackerUser = attackerUser;
        AttackerId = attackerId; Player = player; Event = id!;
    }

    /// <summary>
    /// Compares every field, with strings compared by ordinal value. Admit uses it to tell a repeat
    /// of a known event apart from a different receipt that reuses the same event id.
    /// </summary>
    public bool Same(BackstabReceipt? other) =>
        other != null && World == other.World && Epoch == other.Epoch && VictimUser == other.VictimUser &&
        VictimId == other.VictimId && Prefab == other.Prefab && Owner == other.Owner &&
        AttackerUser == other.AttackerUser && AttackerId == other.AttackerId &&
        Player == other.Player && Event == other.Event;

    /// <summary>
    /// Writes the version byte 1, World, a ushort byte length and the UTF-8 epoch, then the eight
    /// numeric fields in declaration order (little-endian), then the 16 Guid bytes. Decode reads
    /// the fields back in exactly this order.
    /// </summary>
    public byte[] Encode()
    {
        using var stream = new MemoryStream();
        // With leaveOpen set to true, disposing the writer flushes it while the stream stays
        // readable for ToArray.
        using (var writer = new BinaryWriter(stream, Utf8, true))
        {
            writer.Write((byte)1); writer.Write(World);
            byte[] epochBytes = Utf8.GetBytes(Epoch);
            // The constructor caps the epoch at 512 bytes, so the ushort length cannot overflow.
            writer.Write((ushort)epochBytes.Length); writer.Write(epochBytes);
            writer.Write(VictimUser); writer.Write(VictimId); writer.Write(Prefab);
            writer.Write(Owner); writer.Write(AttackerUser); writer.Write(AttackerId);
            // Decode rebuilds the Guid with new Guid(byte[]), which reverses ToByteArray and gives
            // back the same "N" string.
            writer.Write(Player); writer.Write(Guid.ParseExact(Event, "N").ToByteArray());
        }
        return stream.ToArray();
    }

    public static BackstabReceipt Decode(byte[]? bytes)
    {
        // The size check runs before any read, and a null array fails with the same exception type
        // as any other malformed packet.
        if (bytes == null || bytes.Length > MaxBytes) throw new FormatException("Backstab packet size.");
        try
        {
            using var stream = new MemoryStream(bytes, false);
            using var reader = new BinaryReader(stream, Utf8);
            if (reader.ReadByte() != 1) throw new FormatException("Backstab packet version.");
            long world = reader.ReadInt64();
            int epochLength = reader.ReadUInt16();
            // Checks the declared length against the bytes that remain, because ReadBytes would
            // otherwise return a short array without error. For example, a declared length of 600
            // fails even inside a 1024-byte packet. A zero length is rejected here, and a blank
            // epoch fails later in the constructor.
            if (epochLength < 1 || epochLength > 512 || epochLength > stream.Length - stream.Position)
                throw new FormatException("Backstab epoch size.");
            string epoch = Utf8.GetString(reader.ReadBytes(epochLength));
            long victimUser = reader.ReadInt64(); uint victimId = reader.ReadUInt32();
            int prefab = reader.ReadInt32(); long owner = reader.ReadInt64();
            long attackerUser = reader.ReadInt64(); uint attackerId = reader.ReadUInt32();
            long player = reader.ReadInt64();
            byte[] idBytes = reader.ReadBytes(16);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so the
            // length is checked here. Position must equal Length, so any trailing byte rejects the
            // packet.
            if (idBytes.Length != 16 || stream.Position != stream.Length) throw new FormatException("Backstab packet boundary.");
            // The constructor performs the remaining checks, such as zero fields, control
            // characters in the epoch and an empty Guid.
            return new BackstabReceipt(world, epoch, victimUser, victimId, prefab, owner,
                attackerUser, attackerId, player, new Guid(idBytes).ToString("N"));
        }
        catch (EndOfStreamException exception) { throw new FormatException("Truncated backstab packet.", exception); }
        catch (DecoderFallbackException exception) { throw new FormatException("Invalid backstab UTF8.", exception); }
    }
}
public sealed class BackstabReceipts
{
    /// <summary>
    /// Caps the number of distinct event ids held until the next session change. Past the cap, new
    /// ids get Capacity, while ids already held can still gain stages.
    /// </summary>
    public const int Capacity = 4096;
    /// <summary>
    /// Every call that passes the session and time checks counts against the budget, including
    /// unverified, duplicate and conflicting ones.
    /// </summary>
    public const int PerSecond = 64;
    /// <summary>
    /// Stages is a bit set: bit 1 records a non-recipient admission and bit 2 a recipient
    /// admission, so 3 means both have been seen.
    /// </summary>
    private sealed class Entry { internal BackstabReceipt Receipt = null!; internal byte Stages; }
    private readonly System.Collections.Generic.Dictionary<string, Entry> receipts = new System.Collections.Generic.Dictionary<string, Entry>(StringComparer.Ordinal);
    private long world;
    private string epoch = "";
    private int calls;
    /// <summary>
    /// Holds the start time of the current one-second rate window; NaN means no call has opened a
    /// window yet.
    /// </summary>
    private double window = double.NaN;
    public int Count => receipts.Count;

    /// <summary>
    /// Clears the receipts, the rate window and the count when either value differs from the stored
    /// pair. The same pair does nothing, so Admit can call this on every call.
    /// </summary>
    public void Session(long currentWorld, string? currentEpoch)
    {
        if (world == currentWorld && epoch == currentEpoch) return;
        world = currentWorld; epoch = currentEpoch!; receipts.Clear(); window = double.NaN; calls = 0;
    }

    public BackstabAdmission Admit(
        BackstabReceipt receipt, long currentWorld, string? currentEpoch, bool verified, double now,
        bool recipient = false)
    {
        // Receipts for another world or epoch are refused before anything is counted or cleared,
        // so they neither reset the session nor use up the rate budget.
        if (currentWorld == 0 || string.IsNullOrEmpty(currentEpoch) || receipt.World != currentWorld || receipt.Epoch != currentEpoch)
            return BackstabAdmission.WrongSession;
        Session(currentWorld, currentEpoch);
        // A non-finite time, or a time earlier than the window start (window 10.0, now 9.5), is
        // refused without being counted.
        if (double.IsNaN(now) || double.IsInfinity(now) || (!double.IsNaN(window) && now < window)) return BackstabAdmission.InvalidAuthority;
        // A new window opens once a full second has passed. With the window at 10.0, now 11.0
        // resets calls to 0, while now 10.99 keeps counting.
        if (double.IsNaN(window) || now - window >= 1.0) { window = now; calls = 0; }
        // Refuses the 65th call within one window. The count rises before the verified check, so
        // unverified calls also use up the budget.
        if (calls >= PerSecond) return BackstabAdmission.RateLimited;
        calls++;
        if (!verified) return BackstabAdmission.InvalidAuthority;
        byte stage = recipient ? (byte)2 : (byte)1;
        // For an id already held, a receipt that differs in any field is a Conflict and a stage
        // already set is a Duplicate. Otherwise the stage bit is added, so Stages 1 plus a
        // recipient admission becomes 3.
        if (receipts.TryGetValue(receipt.Event, out Entry? existing))
        {
            if (!existing.Receipt.Same(receipt)) return BackstabAdmission.Conflict;
            if ((existing.Stages & stage) != 0) return BackstabAdmission.Duplicate;
            existing.Stages |= stage; return BackstabAdmission.Accepted;
        }
        if (receipts.Count >= Capacity) return BackstabAdmission.Capacity;
        receipts.Add(receipt.Event, new Entry { Receipt = receipt, Stages = stage });
        return BackstabAdmission.Accepted;
    }

    /// <summary>
    /// True only when the stored receipt matches field for field and carries bit 1. An id admitted
    /// only as a recipient (Stages 2) does not count.
    /// </summary>
    public bool Contains(BackstabReceipt receipt) => receipts.TryGetValue(receipt.Event, out Entry? existing) &&
        (existing.Stages & 1) != 0 && existing.Receipt.Same(receipt);
}
