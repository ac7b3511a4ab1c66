/*
 * Defines banking replies: the wallet balance, cursor-paged history of ledger entries seen from
 * the player's side, daily bonus status and claim, and donations. A donation carries an
 * idempotency key, and its reply reports the day's running total against the daily limit.
 */
using System;
using System.Collections.Generic;

namespace Casino.Shared.Contracts;

/// <summary>Wallet balance — GET /v1/banking/wallet.</summary>
public class WalletResponse
{
    public long Balance { get; set; }              // spendable balance, in credits
}

/// <summary>
/// One wallet history entry (GET /v1/banking/wallet/history; cursor-paginated).
/// Amount is the player's signed delta; BalanceAfter is the running total.
/// Type is the raw ledger code; RoundId carries a game result (null for banking/admin events);
/// CounterpartyUserId/Username name the peer of a Donation.
/// </summary>
public class WalletHistoryEntry
{
    public string Type { get; set; } = "";          // one of TransactionTypes
    public Guid TransactionId { get; set; }         // stable per-ledger-entry id
    /// <summary>
    /// Increases with each entry, so it orders entries that share a CreatedAt.
    /// </summary>
    public long Sequence { get; set; }              // monotonic per-entry sequence
    /// <summary>
    /// A 500-credit donation shows -500 in the donor's history and 500 in the receiver's.
    /// </summary>
    public long Amount { get; set; }                // signed delta from the player's point of view
    /// <summary>
    /// A 250-credit daily bonus ending at BalanceAfter 10250 means the balance was 10000 before.
    /// </summary>
    public long BalanceAfter { get; set; }          // running total after this entry
    public DateTimeOffset CreatedAt { get; set; }
    public Guid? RoundId { get; set; }              // null unless the entry came from a settled game
    public Guid? CounterpartyUserId { get; set; }   // donation peer (either direction); null otherwise
    public string? CounterpartyUsername { get; set; }
}

/// <summary>Cursor page of wallet history. NextCursor is null when it is the last page.</summary>
public class WalletHistoryPage
{
    public List<WalletHistoryEntry> Entries { get; set; } = new();
    /// <summary>
    /// Send back to fetch the next page; it is null once no entries remain.
    /// </summary>
    public long? NextCursor { get; set; }
}

/// <summary>Response of GET /v1/banking/daily — the daily-claim state.</summary>
public class DailyStatusResponse
{
    public long Amount { get; set; }             // the amount on offer, in credits
    /// <summary>
    /// A second claim while this is true fails with daily_already_claimed.
    /// </summary>
    public bool ClaimedToday { get; set; }       // has the player already claimed today?
    public DateTimeOffset NextResetAt { get; set; }  // the "next daily bonus" countdown target for clients
}

/// <summary>Response of POST /v1/banking/daily — the daily claim; a second claim the same day is the client error <c>daily_already_claimed</c>.</summary>
public class DailyClaimResponse
{
    public long Amount { get; set; }             // the credits just granted
    public long Balance { get; set; }            // the player's balance now, in credits
    public DateTimeOffset NextResetAt { get; set; }
}

/// <summary>Body of POST /v1/banking/donations.</summary>
public class DonateRequest
{
    public Guid ToUserId { get; set; }
    /// <summary>
    /// Credits moved from the donor's wallet to ToUserId.
    /// </summary>
    public long Amount { get; set; }
    public Guid IdempotencyKey { get; set; } // client token — the same key returns the same result, so retries are safe
}

/// <summary>
/// Response of POST /v1/banking/donations. DailyLimit is the daily ceiling,
/// DonatedToday the running total after this transfer (both in credits).
/// </summary>
public class DonateResponse
{
    public Guid TransactionId { get; set; }
    public long Balance { get; set; }             // the donor's balance now, in credits
    /// <summary>
    /// For example, with a 10000 limit, 3000 given earlier and 2000 now, DonatedToday is 5000.
    /// </summary>
    public long DonatedToday { get; set; }
    public long DailyLimit { get; set; }
}
