/*
 * Covers the store that admits backstab receipts and the receipt's byte encoding. Admit takes a
 * receipt, a session number and epoch, an authority flag and a time in seconds, and answers with
 * an admission result. The tests cover one acceptance per stage, a conflict when an event id is
 * reused with other data, refusals without authority or at an earlier time, a per-second call
 * limit, and a new session clearing stored receipts. Decode must reject any bytes that are not
 * exactly one valid encoding.
 */
using System;
using Xunit;
using ZalraRia.Saga.Skills;

namespace ZalraRia.Saga.Tests;

public class BackstabTests
{
    /// <summary>
    /// Only the player and event id vary; with no id, a fresh lowercase 32-digit hex Guid makes
    /// each call a distinct event.
    /// </summary>
    private static BackstabReceipt Receipt(string id = null, long player = 9) =>
        new BackstabReceipt(1, "epoch", 2, 3, 4, 5, 6, 7, player, id ?? Guid.NewGuid().ToString("N"));

    [Fact]
    public void ReceiptsAreAdmittedOncePerStage()
    {
        var store = new BackstabReceipts();
        var receipt = Receipt();
        Assert.Equal(BackstabAdmission.Accepted, store.Admit(receipt, 1, "epoch", true, 10));
        // The same receipt again in the same stage is a duplicate, while recipient: true is a
        // separate stage and is accepted once more.
        Assert.Equal(BackstabAdmission.Duplicate, store.Admit(receipt, 1, "epoch", true, 10));
        Assert.Equal(BackstabAdmission.Accepted, store.Admit(receipt, 1, "epoch", true, 10, recipient: true));
        // Reusing the event id with player 8 instead of 9 is a conflict, not a new event.
        Assert.Equal(BackstabAdmission.Conflict, store.Admit(Receipt(receipt.Event, 8), 1, "epoch", true, 10));
        // A fresh receipt is refused without the authority flag, and also at time 9 where 10 is
        // accepted.
        Assert.Equal(BackstabAdmission.InvalidAuthority, store.Admit(Receipt(), 1, "epoch", false, 10));
        Assert.Equal(BackstabAdmission.InvalidAuthority, store.Admit(Receipt(), 1, "epoch", true, 9));
        Assert.True(store.Contains(receipt));
        // Another session is refused without clearing this one; a new session does clear it.
        Assert.Equal(BackstabAdmission.WrongSession, store.Admit(receipt, 1, "other", true, 10));
        // The refused session leaves the one stored receipt in place; calling Session with the new
        // epoch empties the store.
        Assert.Equal(1, store.Count);
        store.Session(1, "other");
        Assert.Equal(0, store.Count);
    }

    [Fact]
    public void CallsAreLimitedPerSecondWindow()
    {
        var store = new BackstabReceipts();
        // Each of these calls fails authority yet uses up the quota, so refused calls still count
        // toward the limit.
        for (int i = 0; i < BackstabReceipts.PerSecond; i++)
            store.Admit(Receipt(), 1, "epoch", false, 5.5);
        // At 6.4 the window opened at 5.5 is still full; at 6.5, one second later, a call is
        // accepted again.
        Assert.Equal(BackstabAdmission.RateLimited, store.Admit(Receipt(), 1, "epoch", true, 6.4));
        Assert.Equal(BackstabAdmission.Accepted, store.Admit(Receipt(), 1, "epoch", true, 6.5));
    }

    [Fact]
    public void EncodingRoundTripsAndRefusesForgeries()
    {
        var receipt = Receipt();
        // Same compares the fields, since decoding yields a new object.
        Assert.True(receipt.Same(BackstabReceipt.Decode(receipt.Encode())));
        var bytes = receipt.Encode();
        // One extra byte or three missing bytes both fail, so the length must match exactly.
        Assert.Throws<FormatException>(() => BackstabReceipt.Decode([.. bytes, 1]));
        Assert.Throws<FormatException>(() => BackstabReceipt.Decode(bytes[..^3]));
        // Altering the first byte alone makes decoding fail.
        bytes[0] = 2;
        Assert.Throws<FormatException>(() => BackstabReceipt.Decode(bytes));
        // The constructor validates the id: uppercase hex and Guid.Empty in N form are refused.
        Assert.Throws<FormatException>(() => Receipt(Guid.NewGuid().ToString("N").ToUpperInvariant()));
        Assert.Throws<FormatException>(() => Receipt(Guid.Empty.ToString("N")));
    }
}
