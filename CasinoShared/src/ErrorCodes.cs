/*
 * Lists the snake_case strings clients get as the code in an error reply. The codes cover ledger
 * and request failures, sign-up and login, the daily bonus, donations and friends, game tickets,
 * and game rounds. Clients compare these exact strings, so changing a value changes the wire
 * contract. Adding a new code also needs handling wherever replies are built.
 */
namespace Casino.Shared;

/// <summary>The error codes returned to clients as <c>{ code, message }</c>.</summary>
public static class ErrorCodes
{
    /// <summary>
    /// Wallet and ledger failures: too little balance, a missing account, a reused idempotency key
    /// with different content, and a rejected transfer.
    /// </summary>
    public const string InsufficientFunds = "insufficient_funds";
    public const string AccountNotFound = "account_not_found";
    public const string IdempotencyConflict = "idempotency_conflict";
    public const string InvalidTransfer = "invalid_transfer";
    public const string InvalidRequest = "invalid_request";
    public const string Unauthorized = "unauthorized";
    public const string RateLimited = "rate_limited";
    public const string UserNotFound = "user_not_found";
    /// <summary>
    /// Account and session errors for sign-up, login and token refresh.
    /// </summary>
    public const string InvalidUsername = "invalid_username";
    public const string UsernameTaken = "username_taken";
    public const string InvalidPassword = "invalid_password";
    public const string InvalidCredentials = "invalid_credentials";
    public const string AccountLocked = "account_locked";
    public const string InvalidRefreshToken = "invalid_refresh_token";
    /// <summary>
    /// Banking-rule errors for the daily bonus, donations and friendship.
    /// </summary>
    public const string DailyAlreadyClaimed = "daily_already_claimed";
    public const string CannotDonateToSelf = "cannot_donate_to_self";
    public const string NotFriends = "not_friends";
    public const string AccountTooNew = "account_too_new";
    public const string DonationLimitExceeded = "donation_limit_exceeded";
    public const string AlreadyFriends = "already_friends";
    public const string FriendRequestNotFound = "friend_request_not_found";
    /// <summary>
    /// Errors when a game ticket is redeemed or a round is opened, read or settled. The last two
    /// codes mean the settle data did not agree with the round's recorded wagers or payouts.
    /// </summary>
    public const string InvalidTicket = "invalid_ticket";
    public const string RoundNotFound = "round_not_found";
    public const string RoundNotOpen = "round_not_open";
    public const string InvalidRoundResult = "invalid_round_result";
    public const string RoundBetsMismatch = "round_bets_mismatch";
    public const string RoundPayoutMismatch = "round_payout_mismatch";
}
