/*
 * Turns server error codes, wallet entries, bonus status, cards, bets, spins and player statistics
 * into the strings the UI shows, with TextMeshPro color and bold tags inline. Every method is
 * static and stateless, so calls can come in any order. Smaller formatters such as Credits, Card,
 * SlotSymbol, RouletteNumber and RouletteNet are reused by the composite ones. Validation methods
 * return null when the input passes and a sentence to show otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Casino.Common.Http;
using Casino.Common.Tables;
using Casino.Games.Blackjack;
using Casino.Games.Roulette;
using Casino.Games.Slots;
using Casino.Shared;
using Casino.Shared.Contracts;
using Casino.Shared.Ledger;

namespace Casino.Client.UI;

/// <summary>
/// Turns protocol codes and structured state into the sentences the UI shows.
/// </summary>
public static class ClientText
{
    public static readonly string UsernameHint = $"Usernames are {UsernameRules.MinLength}–{UsernameRules.MaxLength} characters: letters, digits and _.";

    /// <summary>
    /// Invariant "N0" groups thousands with commas and drops decimals, so 1234567 reads "1,234,567"
    /// on every device.
    /// </summary>
    public static string Credits(long amount) => amount.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only positives get a "+"; negatives already carry "-" from the number format, and zero gets
    /// no sign.
    /// </summary>
    public static string SignedCredits(long amount) => $"{(amount > 0 ? "+" : "")}{Credits(amount)}";

    /// <summary>
    /// Patterns are tried top to bottom, so the known codes win first. After them, any server
    /// message that isn't empty is shown as sent, and only then the bare code. Other exceptions
    /// fall through to their own message.
    /// </summary>
    public static string ErrorMessage(Exception error) => error switch
    {
        ApiException { Code: ClientErrorCodes.Network } => "Can't reach the casino server. Check your connection and try again.",
        ApiException { Code: ErrorCodes.InvalidCredentials } => "Wrong username or password.",
        ApiException { Code: ErrorCodes.AccountLocked } => "Too many failed attempts. Try again in a few minutes.",
        ApiException { Code: ErrorCodes.UsernameTaken } => "That username is already taken.",
        ApiException { Code: ErrorCodes.InvalidUsername } => UsernameHint,
        ApiException { Code: ErrorCodes.RateLimited } => "Too many attempts. Wait a minute and try again.",
        ApiException { Code: ErrorCodes.DailyAlreadyClaimed } => "You already claimed today's bonus.",
        ApiException { Code: ErrorCodes.UserNotFound } => "There's no player with that name.",
        ApiException { Code: ErrorCodes.InsufficientFunds } => "You don't have enough credits.",
        ApiException { Code: ErrorCodes.Unauthorized or ErrorCodes.InvalidRefreshToken } => "Your session has ended. Please log in again.",
        ApiException api when !string.IsNullOrEmpty(api.Message) => api.Message,
        ApiException api => $"Something went wrong ({api.Code}).",
        _ => $"Something went wrong: {error.Message}",
    };

    /// The same rules as the server, but stated before the request instead of after it.
    public static string? ValidateRegistration(string username, string password, string passwordConfirm)
    {
        // Fails in the same order the user fills the form in: username, then password length, then
        // the confirmation.
        if (!UsernameRules.IsValid(username))
        {
            return UsernameHint;
        }
        // A null password fails here as too short, so the comparison below never sees it.
        if (password == null || password.Length < PasswordRules.MinLength)
        {
            return $"Passwords need at least {PasswordRules.MinLength} characters.";
        }
        if (password != passwordConfirm)
        {
            return "The passwords don't match.";
        }
        return null;
    }

    /// <summary>
    /// Gifts take their direction from the sign: a negative amount left this wallet. A missing
    /// counterparty reads "a friend". Unknown types are shown as the raw type string.
    /// </summary>
    public static string HistoryDescription(WalletHistoryEntry entry) => entry.Type switch
    {
        TransactionTypes.Signup => "Welcome credits",
        TransactionTypes.DailyBonus => "Daily bonus",
        TransactionTypes.Donation => entry.Amount < 0
            ? $"Gift to {entry.CounterpartyUsername ?? "a friend"}"
            : $"Gift from {entry.CounterpartyUsername ?? "a friend"}",
        TransactionTypes.Bet => "Bet",
        TransactionTypes.Payout => "Payout",
        TransactionTypes.PokerBet => "Poker bet",
        TransactionTypes.PokerWin => "Poker win",
        TransactionTypes.Refund => "Refund",
        TransactionTypes.Adjustment => "Adjustment",
        _ => entry.Type,
    };

    /// <summary>
    /// Converted to the device's local zone before formatting, so entries read in the player's own
    /// time.
    /// </summary>
    public static string HistoryTime(DateTimeOffset at) => at.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    public static string DailyInfo(DailyStatusResponse status, DateTimeOffset now)
    {
        if (!status.ClaimedToday)
        {
            return $"{Credits(status.Amount)} free credits are waiting for you.";
        }
        // Hours come from TotalHours, not Hours, so a wait longer than a day still shows in full,
        // for example 26:04:09. A reset time already past is clamped to 00:00:00 rather than
        // counting negative.
        var left = status.NextResetAt - now;
        if (left < TimeSpan.Zero)
        {
            left = TimeSpan.Zero;
        }
        return $"Claimed. Next bonus in {(int)left.TotalHours:00}:{left.Minutes:00}:{left.Seconds:00}.";
    }

    /// A card code such as "As" as rank and suit sign, hearts and diamonds in red.
    public static string Card(string code)
    {
        // Codes are exactly rank then suit letter; any other length, or null, reads "?".
        if (string.IsNullOrEmpty(code) || code.Length != 2)
        {
            return "?";
        }
        // "T" widens to "10", so "Th" becomes a red "10♥". Other ranks are printed as their
        // letter.
        var rank = code[0] == 'T' ? "10" : code[0].ToString();
        return code[1] switch
        {
            's' => $"{rank}♠",
            'c' => $"{rank}♣",
            'h' => $"<color=#e05050>{rank}♥</color>",
            'd' => $"<color=#e05050>{rank}♦</color>",
            _ => "?",
        };
    }

    public static string Cards(IEnumerable<string> codes) => string.Join(" ", codes.Select(Card));

    /// <summary>
    /// A natural wins over everything else. Any total above 21 reads as a bust. No cards gives an
    /// empty label. Otherwise "soft " is prefixed, for example "soft 17".
    /// </summary>
    public static string HandTotal(int total, bool soft, int cardCount, bool natural) => natural
        ? "Blackjack"
        : total > 21
            ? $"Bust ({total})"
            : cardCount == 0 ? "" : (soft ? "soft " : "") + total;

    /// <summary>
    /// Gains and losses are derived from payout against stake. A stake of 10 with a payout of 25
    /// reads "Blackjack! +15". A surrender paying 5 back reads "Surrender -5". A loss shows the
    /// whole stake.
    /// </summary>
    public static string Outcome(string outcome, long payout, long stake) => outcome switch
    {
        "Blackjack" => $"Blackjack! +{Credits(payout - stake)}",
        "Win" => $"Win +{Credits(payout - stake)}",
        "Push" => "Push",
        "Surrender" => $"Surrender -{Credits(stake - payout)}",
        "Loss" => $"Lose -{Credits(stake)}",
        _ => "",
    };

    /// <summary>
    /// Rounded up so a countdown shows "1s" until it truly ends; negative time reads "0s".
    /// </summary>
    public static string SecondsLeft(double seconds) => $"{Math.Max(0, (int)Math.Ceiling(seconds))}s";

    public static string TablePhase(string phase) => phase switch
    {
        BlackjackTablePhases.Closed => "Opening…",
        BlackjackTablePhases.Waiting => "Waiting for players",
        BlackjackTablePhases.Betting => "Place your bets",
        BlackjackTablePhases.Insurance => "Insurance?",
        BlackjackTablePhases.Playing => "Playing",
        BlackjackTablePhases.Results => "Results",
        _ => phase,
    };

    public static string SlotSymbol(string symbol) => symbol switch
    {
        "Seven" => "<color=#ff4d4d><b>7</b></color>",
        "Bar" => "<color=#8fd0ff>DIAMOND</color>",
        "Bell" => "<color=#f2c94c>CROWN</color>",
        "Plum" => "<color=#b48ae8>PLUM</color>",
        "Orange" => "<color=#ff9f43>ORANGE</color>",
        "Lemon" => "<color=#f5e663>LEMON</color>",
        "Cherry" => "<color=#ff6b81>CHERRY</color>",
        _ => symbol ?? "",
    };

    /// One line per winning line, then how the spin came out against the bet.
    public static string SlotsResult(IEnumerable<(int Line, string Symbol, int Matched, long Payout)> wins, long bet, long payout, bool spun)
    {
        if (!spun)
        {
            return "Choose a bet and spin.";
        }
        var lines = new List<string>();
        foreach (var win in wins)
        {
            // Line indexes arrive zero-based and are shown from 1.
            lines.Add($"Line {win.Line + 1}: {win.Matched}× {SlotSymbol(win.Symbol)}  +{Credits(win.Payout)}");
        }
        // Three outcomes. Nothing paid reads "No win.". More than the bet back reads as the net
        // win. Anything from a partial return up to exactly the bet reads "Back 5 of 10.".
        var net = payout - bet;
        if (payout == 0)
        {
            lines.Add("No win.");
        }
        else if (net > 0)
        {
            lines.Add($"<b>Win +{Credits(net)}</b>");
        }
        else
        {
            lines.Add($"Back {Credits(payout)} of {Credits(bet)}.");
        }
        return string.Join("\n", lines);
    }

    /// Everything that pays, the biggest multiplier first.
    public static string SlotsPaytable(SlotsRules rules)
    {
        var lines = new List<string>();
        foreach (var pay in rules.Pays.OrderByDescending(p => p.Multiplier))
        {
            // A pay for three Cherries prints the Cherry symbol three times, then its multiplier.
            var symbols = string.Join(" ", Enumerable.Repeat(SlotSymbol(pay.Symbol.ToString()), pay.Count));
            lines.Add($"{symbols} ×{pay.Multiplier.ToString(CultureInfo.InvariantCulture)}");
        }
        return $"Pays × line bet, left to right, on {rules.Lines.Count} lines:\n{string.Join("   ", lines)}";
    }

    public static string RoulettePhase(string phase) => phase switch
    {
        RouletteTablePhases.Closed => "Opening…",
        RouletteTablePhases.Waiting => "Waiting for players",
        RouletteTablePhases.Betting => "Place your bets",
        RouletteTablePhases.Spinning => "No more bets",
        RouletteTablePhases.Results => "Results",
        _ => phase,
    };

    /// A number in its wheel color; the 0 is green.
    public static string RouletteNumber(int number)
    {
        // Any color other than black or red, which is the 0 per the summary, falls to green.
        var color = RouletteWheel.ColorOf(number) switch
        {
            RouletteColor.Black => "#e8e8e8",
            RouletteColor.Red => "#ff6b6b",
            _ => "#5fd38a",
        };
        return $"<color={color}><b>{number.ToString(CultureInfo.InvariantCulture)}</b></color>";
    }

    /// <summary>
    /// Every code not listed here is shown as "2:1", the column label.
    /// </summary>
    public static string RouletteCellLabel(RouletteSpot spot) => spot.Code switch
    {
        "dozen1" => "1st 12",
        "dozen2" => "2nd 12",
        "dozen3" => "3rd 12",
        "low" => "1–18",
        "high" => "19–36",
        "even" => "EVEN",
        "odd" => "ODD",
        "red" => "RED",
        "black" => "BLACK",
        _ => "2:1",
    };

    /// What a spot means, in words: the kind's odds and the limits, shown where the bet is made.
    public static string RouletteSpotInfo(RouletteSpot spot, RouletteRules rules)
    {
        var what = spot.Kind switch
        {
            RouletteBetKind.Straight => $"Number {spot.Code}",
            RouletteBetKind.SixLine => $"Six line {spot.Code}",
            RouletteBetKind.Column => $"Column {spot.Code[6..]}",
            RouletteBetKind.Dozen => RouletteCellLabel(spot),
            RouletteBetKind.EvenMoney => RouletteCellLabel(spot),
            _ => $"{spot.Kind} {spot.Code}",
        };
        // The range runs from one bet unit to the maximum the rules allow for this particular
        // spot.
        return $"{what}  ·  pays {spot.PaysToOne} to 1  ·  {Credits(rules.BetUnit)}–{Credits(rules.MaxBet(spot))}";
    }

    /// What came out, and how the local player did with it.
    public static string RouletteResult(int number, RoulettePlayerState? mine)
    {
        var line = $"{RouletteNumber(number)} {RouletteWheel.ColorOf(number).ToString().ToLowerInvariant()}";
        // The net is appended only when the local player has bets on this spin; spectators see
        // just the number and color.
        return mine is { Bets.Count: > 0 } ? $"{line}   {RouletteNet(mine.Net)}" : line;
    }

    /// A seat's line at the table: who they are, what they have out, how it's going.
    public static string RoulettePlayer(RoulettePlayerState player, bool results)
        => player.Username
            + (player.Away ? " (away)" : "")
            + (player.Bets.Count > 0 ? $"  ·  bet {Credits(player.TotalBet)}" : "")
            + (player.Waiting ? "  ·  …" : "")
            + (results && player.Bets.Count > 0 ? $"  ·  {RouletteNet(player.Net)}" : "");

    /// <summary>
    /// A negative net already prints its minus sign through Credits, so a loss of 50 reads "Lose
    /// -50".
    /// </summary>
    private static string RouletteNet(long net) => net switch
    {
        > 0 => $"<b>Win +{Credits(net)}</b>",
        < 0 => $"Lose {Credits(net)}",
        _ => "Even",
    };

    /// Thousands shortened to k: 1500 reads "1.5k", 900 stays "900".
    public static string ChipAmount(long amount)
        => amount >= 1000 ? $"{(amount / 1000m).ToString("0.##", CultureInfo.InvariantCulture)}k" : amount.ToString(CultureInfo.InvariantCulture);

    public static string PokerPhase(string phase) => phase switch
    {
        PokerTablePhases.Closed => "Opening…",
        PokerTablePhases.Waiting => "Waiting for another player",
        PokerTablePhases.Starting => "Next hand",
        PokerTablePhases.Dealing => "Dealing",
        PokerTablePhases.Playing => "Playing",
        PokerTablePhases.Runout => "All-in",
        PokerTablePhases.Results => "Results",
        _ => phase,
    };

    /// A seat's line: button, who they are, what they have in, and how the hand went.
    public static string PokerSeat(PokerSeatState seat, PokerTableState state, bool isMe = false)
    {
        var name = isMe ? "You" : seat.Username;
        var line = (state.Button == seat.Seat ? "<b>(D)</b> " : "") + name + (seat.Away ? " (away)" : "");
        // A seat out of the hand shows only name and button. The "next hand" note appears only
        // once a first hand has been dealt.
        if (!seat.InHand)
        {
            return line + (state.Hand > 0 ? "  ·  next hand" : "");
        }

        line += $"  ·  {Credits(seat.Stack)}";
        if (seat.Folded)
        {
            line += "  ·  folded";
        }
        else if (seat.Stack == 0)
        {
            line += "  ·  <b>all-in</b>";
        }
        // A check has no chips in, so it gets its own clause. A bet with no recorded move is taken
        // to be the blind.
        if (seat.Bet > 0 || seat.LastMove == "Check")
        {
            line += $"  ·  {(seat.LastMove.Length == 0 ? "blind" : seat.LastMove.ToLowerInvariant())}"
                + (seat.Bet > 0 ? $" {Credits(seat.Bet)}" : "");
        }
        if (seat.Waiting)
        {
            line += "  ·  …";
        }
        if (seat.Cards.Count > 0)
        {
            // The hand's name is shown only for a seat holding cards, and only when the server
            // named the hand.
            line += seat.HandName.Length > 0 ? $"  ·  {seat.HandName}" : "";
        }
        // The signed result is added only once the seat has won or lost something.
        return seat.Net == 0 ? line : $"{line}  ·  <b>{SignedCredits(seat.Net)}</b>";
    }

    /// Online, with the table the friend is at if there is one, or offline.
    public static string FriendPresence(FriendDto friend)
        => friend is { Online: true } ? $"Online{(string.IsNullOrEmpty(friend.TableName) ? "" : $" — {friend.TableName}")}" : "Offline";

    public static string GameName(string gameType) => gameType switch
    {
        GameTypes.Blackjack => "Blackjack",
        GameTypes.Roulette => "Roulette",
        GameTypes.Slots => "Slots",
        GameTypes.Poker => "Poker",
        _ => gameType,
    };

    /// One block of lines per game played, plus what that game takes beyond the common counters.
    public static List<string> StatsLines(PlayerStatsResponse stats)
    {
        var lines = new List<string>();
        // A null response and a player with no games both give the same single line.
        if (stats == null || stats.Games.Count == 0)
        {
            lines.Add("Hasn't played yet.");
            return lines;
        }

        foreach (var game in stats.Games)
        {
            lines.Add(GameName(game.GameType).ToUpperInvariant());
            lines.Add($"Rounds played: {Credits(game.RoundsPlayed)}    Won: {Credits(game.RoundsWon)} ({Percent(game.RoundsWon, game.RoundsPlayed)})");
            lines.Add($"Wagered: {Credits(game.TotalWagered)}    Paid out: {Credits(game.TotalPaidOut)}");
            lines.Add($"Biggest win: {(game.BiggestWin > 0 ? $"+{Credits(game.BiggestWin)}" : "–")}");
            // The extra lines are tied to their game's block, and are skipped when the server sent
            // no extra stats for that game.
            if (game.GameType == GameTypes.Blackjack && stats.Blackjack != null)
            {
                lines.Add($"Natural blackjacks: {Credits(stats.Blackjack.NaturalBlackjacks)}    Hands: {Credits(stats.Blackjack.HandsPlayed)}    Busts: {Credits(stats.Blackjack.Busts)}");
            }
            if (game.GameType == GameTypes.Slots && stats.Slots != null)
            {
                lines.Add($"Jackpots: {Credits(stats.Slots.Jackpots)}    Three of a kind: {Credits(stats.Slots.ThreeOfAKinds)}    Winning lines: {Credits(stats.Slots.LinesWon)}");
            }
            if (game.GameType == GameTypes.Poker && stats.Poker != null)
            {
                // The best hand is stored as space-separated card codes and rendered card by card.
                // A rank of 0 means none recorded yet.
                lines.Add($"Best hand: {(stats.Poker.BestHandRank > 0 ? $"{stats.Poker.BestHandName}  {Cards(stats.Poker.BestHandCards.Split(' '))}" : "–")}");
                lines.Add($"Pots won: {Credits(stats.Poker.HandsWon)}    Showdowns: {Credits(stats.Poker.ShowdownsReached)}");
            }
        }
        return lines;
    }

    /// <summary>
    /// An empty total reads "0%" instead of dividing by zero. 2 won of 3 rounds gives 66.7, rounded
    /// to "67%".
    /// </summary>
    private static string Percent(long part, long whole) => whole > 0 ? $"{(int)Math.Round(100.0 * part / whole)}%" : "0%";

    /// Checks a gift amount before the request; the server checks it again. At most 10,000 a day.
    public static string? ValidateDonation(string text, out long amount)
    {
        amount = 0;
        // Commas, dots and spaces are stripped first, so "1,500" parses as 1500. NumberStyles.None
        // refuses signs, so "-5" fails here rather than at the zero check.
        if (!long.TryParse((text ?? "").Trim().Replace(",", "").Replace(".", "").Replace(" ", ""), NumberStyles.None,
            CultureInfo.InvariantCulture, out amount) || amount <= 0)
        {
            // Reset because a failed or non-positive parse may have left a value behind; callers
            // get 0 with any input error.
            amount = 0;
            return "Enter how many credits to give.";
        }
        // The amount over the cap is still returned in the out value, alongside the message.
        if (amount > Economy.DailyDonationLimit)
        {
            return $"You can give at most {Credits(Economy.DailyDonationLimit)} credits a day.";
        }
        return null;
    }
}
