/*
 * Builds a friends panel with two views that swap in place: a list of incoming requests, friends
 * and sent requests, and a profile for one friend with activity stats, credit gifting, a travel
 * button and a two-step unfriend. Every list action goes through Run and every profile action
 * through RunProfile. Both share busyCount, so only one request is in flight at a time and the
 * action buttons stay disabled until it finishes. The epoch counter goes up on every Close, so
 * replies that arrive after the panel was dismissed are dropped instead of painted. Whenever the
 * friends directory reports a change, Render repaints the list, or only the profile header while a
 * profile is open.
 */
using System;
using System.Threading.Tasks;
using Casino.Client.Api;
using Casino.Client.UI;
using Casino.Common.Http;
using Casino.Shared;
using Casino.Shared.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace Casino.Client.Friends
{
    /// <summary>
    /// The friends panel: incoming requests, the friends list, adding by name, and a short
    /// profile (presence, a donation, unfriending).
    /// </summary>
    public sealed class FriendsPanel
    {
        private readonly ApiClient api;
        private readonly FriendsDirectory friends;
        private readonly VisualElement panel;
        private readonly VisualElement listView;
        private readonly VisualElement profileView;
        private readonly VisualElement statsList;
        private readonly ScrollView list;
        private readonly TextField addName;
        private readonly TextField donateAmount;
        private readonly Label message;
        private readonly Label profileName;
        private readonly Label profilePresence;
        private readonly Label donateMessage;
        private readonly Button add;
        private readonly Button donate;
        private readonly Button goTo;
        private readonly Button unfriend;

        private int busyCount;
        private Guid? profileId;
        private bool confirmUnfriend;
        private bool canGoTo;
        private DonateRequest unsureDonation;

        /// Bumped whenever the panel closes, so a profile request that comes back later
        /// cannot repaint a panel the player has already dismissed.
        private int epoch;

        public FriendsPanel(VisualElement parent, ApiClient api, FriendsDirectory friends)
        {
            this.api = api;
            this.friends = friends;

            panel = new VisualElement();
            panel.AddToClassList("card");
            panel.AddToClassList("friends-panel");
            parent.Add(panel);

            var header = new VisualElement();
            header.AddToClassList("table-header");
            var title = new Label("FRIENDS");
            title.AddToClassList("table-title");
            header.Add(title);
            header.Add(SmallButton("Close", Close));
            panel.Add(header);

            listView = new VisualElement();
            listView.AddToClassList("friends-view");
            panel.Add(listView);

            var addRow = new VisualElement();
            addRow.AddToClassList("friends-add");
            // The handler runs during the trickle-down phase, so Return or keypad Enter sends the
            // request before the text field itself sees the key.
            addName = new TextField { maxLength = UsernameRules.MaxLength };
            addName.AddToClassList("friends-input");
            addName.RegisterCallback<KeyDownEvent>(
                e => { if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) AddFriend(); },
                TrickleDown.TrickleDown);
            addRow.Add(addName);
            add = SmallButton("Add friend", AddFriend);
            add.AddToClassList("primary-small");
            addRow.Add(add);
            listView.Add(addRow);

            message = new Label();
            message.AddToClassList("friends-message");
            listView.Add(message);

            list = new ScrollView();
            list.AddToClassList("friends-list");
            listView.Add(list);

            profileView = new VisualElement();
            profileView.AddToClassList("friends-view");
            panel.Add(profileView);

            profileView.Add(SmallButton("‹ All friends", ShowList));

            profileName = new Label();
            profileName.AddToClassList("profile-name");
            profileView.Add(profileName);
            profilePresence = new Label();
            profilePresence.AddToClassList("hint");
            profileView.Add(profilePresence);

            // The player's own activity.
            var stats = new ScrollView();
            stats.AddToClassList("friends-list");
            // Stats are cleared and added through the scroll view's content container, so
            // ShowProfile can swap the loading line, the stats and an error without touching the
            // rest of the profile.
            statsList = stats.contentContainer;
            profileView.Add(stats);

            var givingTitle = new Label("GIVE CREDITS");
            givingTitle.AddToClassList("caption");
            profileView.Add(givingTitle);
            var donateRow = new VisualElement();
            donateRow.AddToClassList("friends-add");
            donateAmount = new TextField { maxLength = 9 };
            donateAmount.AddToClassList("friends-input");
            donateRow.Add(donateAmount);
            donate = SmallButton("Give", Donate);
            donate.AddToClassList("primary-small");
            donateRow.Add(donate);
            profileView.Add(donateRow);
            var giveHint = new Label($"Up to {ClientText.Credits(Economy.DailyDonationLimit)} credits a day, once your account is {Economy.MinAccountAgeDaysToDonate} days old.");
            giveHint.AddToClassList("hint");
            profileView.Add(giveHint);
            donateMessage = new Label();
            donateMessage.AddToClassList("friends-message");
            profileView.Add(donateMessage);

            var buttonRow = new VisualElement();
            buttonRow.AddToClassList("table-row");
            // The lambda reads profileId when clicked, not when built, so this one button always
            // targets whichever profile is showing. RequestGoTo ignores a null id.
            goTo = SmallButton("Go to", () => RequestGoTo(profileId));
            goTo.AddToClassList("primary-small");
            buttonRow.Add(goTo);
            unfriend = SmallButton("Unfriend", Unfriend);
            buttonRow.Add(unfriend);
            profileView.Add(buttonRow);

            // The panel starts hidden. ShowList only prepares the list view inside it, so the
            // first Open shows the list right away.
            friends.Changed += Render;
            panel.style.display = DisplayStyle.None;
            ShowList();
        }

        public bool IsOpen { get; private set; }

        /// Whether the list may offer to take the player to an online friend.
        /// A change repaints an open list.
        public bool CanGoTo
        {
            get => canGoTo;
            set
            {
                // Returns early when the value is unchanged, so setting the same value repeatedly
                // never triggers a repaint.
                if (canGoTo == value) return;
                canGoTo = value;
                if (IsOpen) Render();
            }
        }

        /// A player asked to be taken to a friend online.
        public event Action<FriendDto> GoToRequested;

        /// A donation left the wallet, to the balance the server answered with.
        public event Action<long> BalanceChanged;

        /// A text field in the panel has the keyboard. Game hotkeys step aside.
        public bool IsTyping
        {
            get
            {
                // The focused element may be the inner input of a TextField rather than the field
                // itself, hence the ancestor check. A closed panel never reports typing, even if a
                // field still holds focus.
                var focused = panel.focusController?.focusedElement as VisualElement;
                return IsOpen && focused != null
                    && (focused is TextField || focused.GetFirstAncestorOfType<TextField>() != null);
            }
        }

        public void Toggle()
        {
            if (IsOpen) Close();
            else Open();
        }

        public void Open()
        {
            IsOpen = true;
            panel.style.display = DisplayStyle.Flex;
            // The panel always reopens on the list, never on the last profile. Refresh then
            // reloads the directory through Run.
            ShowList();
            Refresh();
        }

        public void Close()
        {
            IsOpen = false;
            // Any Run, RunProfile or ShowProfile still waiting captured the old epoch, so its
            // result or error is discarded when it lands.
            epoch++;
            panel.style.display = DisplayStyle.None;
            panel.focusController?.focusedElement?.Blur();
        }

        /// Forget everything — used on logout so the next account does not inherit the list.
        public void Reset()
        {
            Close();
            addName.value = "";
            donateAmount.value = "";
            // Dropping the pending gift means the next account can never resend the previous
            // account's idempotency key.
            unsureDonation = null;
            list.Clear();
        }

        public void ShowMessage(string text, bool error = true)
        {
            message.text = text ?? "";
            message.EnableInClassList("friends-message--error", error);
            // A null or empty text hides the label entirely rather than leaving an empty gap.
            message.style.display = string.IsNullOrEmpty(text) ? DisplayStyle.None : DisplayStyle.Flex;
        }

        private void ShowList()
        {
            // Clearing profileId is what makes Render draw the list instead of the profile header.
            // It also disarms a half-confirmed unfriend.
            profileId = null;
            confirmUnfriend = false;
            listView.style.display = DisplayStyle.Flex;
            profileView.style.display = DisplayStyle.None;
            ShowMessage(null);
            Render();
        }

        private void Render()
        {
            // While a profile is open, a directory change only refreshes its header, so the player
            // is never pulled back to the list mid-view. If that friend has vanished,
            // RenderProfileHeader falls back to ShowList.
            if (profileId != null)
            {
                RenderProfileHeader();
                return;
            }

            list.Clear();
            var current = friends.Current;

            if (current.Incoming.Count > 0)
            {
                list.Add(Caption("REQUESTS"));
                foreach (var request in current.Incoming)
                {
                    // The id is copied into a per-iteration local so each button's lambda keeps
                    // its own user.
                    var id = request.UserId;
                    var row = Row(request.Username, "wants to be your friend");
                    row.Add(SmallButton("Accept", () => Run(
                        () => api.AcceptFriendAsync(id),
                        $"{request.Username} is now your friend.")));
                    // Declining an incoming request and cancelling a sent one both go through the
                    // same remove call as unfriending.
                    row.Add(SmallButton("Decline", () => Run(() => api.RemoveFriendAsync(id))));
                    list.Add(row);
                }
            }

            list.Add(Caption($"FRIENDS ({current.Friends.Count})"));
            if (current.Friends.Count == 0)
            {
                var empty = new Label("No friends yet. Add someone by their username.");
                empty.AddToClassList("hint");
                list.Add(empty);
            }
            foreach (var friend in current.Friends)
            {
                var id = friend.UserId;
                var row = Row(friend.Username, ClientText.FriendPresence(friend));
                row.EnableInClassList("friend-row--online", friend.Online);
                // The button appears only for online friends while travel is allowed. RequestGoTo
                // checks both again at click time, because either can change between this render
                // and the click.
                if (friend.Online && CanGoTo)
                {
                    var goTo = SmallButton("Go to", () => RequestGoTo(id));
                    goTo.AddToClassList("primary-small");
                    row.Add(goTo);
                }
                row.Add(SmallButton("Profile", () => ShowProfile(id)));
                list.Add(row);
            }

            if (current.Outgoing.Count > 0)
            {
                list.Add(Caption("SENT REQUESTS"));
                foreach (var request in current.Outgoing)
                {
                    var id = request.UserId;
                    var row = Row(request.Username, "waiting for an answer");
                    row.Add(SmallButton("Cancel", () => Run(() => api.RemoveFriendAsync(id))));
                    list.Add(row);
                }
            }

            // SetBusy(0) leaves the counter as it is but reapplies the enabled state to the
            // freshly built rows, which are disabled as a group through list.
            SetBusy(0);
        }

        private void AddFriend()
        {
            // The name is trimmed before validation, so stray spaces never make a valid name fail.
            var name = addName.value.Trim();
            if (!UsernameRules.IsValid(name))
            {
                ShowMessage(ClientText.UsernameHint);
                return;
            }
            Run(async () =>
            {
                var result = await api.SendFriendRequestAsync(name);
                // The input is cleared only after the request succeeds. If it throws, Run shows
                // the error and the typed name stays for another try.
                addName.value = "";
                ShowMessage(result.Status == "accepted"
                    ? $"{result.Friend.Username} is now your friend."
                    : $"Request sent to {result.Friend.Username}.", error: false);
            });
        }

        /// Ask to be carried to this friend's table. A player who presses it makes the
        /// trip happen; the friends list itself never travels by surprise.
        private void RequestGoTo(Guid? userId)
        {
            // Looks the friend up again at click time instead of trusting the row, so a friend who
            // went offline or was removed since the last render is ignored.
            var friend = userId is { } id ? friends.Find(id) : null;
            if (friend is null || !friend.Online || !CanGoTo) return;
            GoToRequested?.Invoke(friend);
        }

        private async void ShowProfile(Guid userId)
        {
            // profileId is set before any await so that a later Render, or the guard after
            // GetStatsAsync, can tell which profile is current.
            profileId = userId;
            confirmUnfriend = false;
            listView.style.display = DisplayStyle.None;
            profileView.style.display = DisplayStyle.Flex;
            donateAmount.value = "";
            SetDonateMessage(null, error: false);
            unfriend.text = "Unfriend";
            statsList.Clear();
            statsList.Add(new Label("Loading…"));

            RenderProfileHeader();
            // If the player closes the panel or opens another profile before the stats arrive, the
            // epoch or profileId check drops the reply so it cannot overwrite the newer view.
            var startedIn = epoch;
            try
            {
                var stats = await api.GetStatsAsync(userId);
                if (startedIn != epoch || profileId != userId) return;
                statsList.Clear();
                foreach (var line in ClientText.StatsLines(stats))
                {
                    var label = new Label(line);
                    // A line that is unchanged by upper-casing is styled as a caption. For
                    // example, "TOTALS" becomes a caption while "Won 3 hands" is a normal line. A
                    // line with no letters, such as "100", also counts as a caption.
                    label.AddToClassList(line == line.ToUpperInvariant() ? "caption" : "stats-line");
                    statsList.Add(label);
                }
            }
            catch (Exception e)
            {
                if (startedIn != epoch || profileId != userId) return;
                statsList.Clear();
                var label = new Label(ClientText.ErrorMessage(e));
                label.AddToClassList("friends-message--error");
                statsList.Add(label);
            }
        }

        private void RenderProfileHeader()
        {
            var friend = profileId is { } id ? friends.Find(id) : null;
            if (friend is null)
            {
                ShowList();
                return;
            }
            profileName.text = friend.Username;
            profilePresence.text = ClientText.FriendPresence(friend);
            goTo.style.display = friend.Online && CanGoTo ? DisplayStyle.Flex : DisplayStyle.None;
            SetBusy(0);
        }

        private void Donate()
        {
            var friend = profileId is { } id ? friends.Find(id) : null;
            // Does nothing while any request is in flight, so a double click cannot send two
            // gifts.
            if (friend is null || busyCount > 0) return;
            var error = ClientText.ValidateDonation(donateAmount.value, out var amount);
            if (error is not null) { SetDonateMessage(error, error: true); return; }

            // The same request goes out again only when the player retries a send that
            // never answered — re-editing the amount or the player starts a new gift.
            var request = unsureDonation;
            // For example, a gift of 500 that fails with a network error or a 5xx status is kept.
            // Pressing Give again with 500 to the same friend resends the same IdempotencyKey.
            // Changing the amount to 600, or choosing another friend, creates a new key.
            if (request is null || request.ToUserId != friend.UserId || request.Amount != amount)
                request = new DonateRequest { ToUserId = friend.UserId, Amount = amount, IdempotencyKey = Guid.NewGuid() };

            SetDonateMessage("Sending…", error: false);
            RunProfile(async () =>
            {
                try
                {
                    var response = await api.DonateAsync(request);
                    // The pending gift is forgotten only once the server confirms it.
                    unsureDonation = null;
                    donateAmount.value = "";
                    SetDonateMessage(
                        $"You gave {friend.Username} {ClientText.Credits(amount)} credits. "
                        + $"Your balance: {ClientText.Credits(response.Balance)}.",
                        error: false);
                    BalanceChanged?.Invoke(response.Balance);
                }
                catch (ApiException e)
                {
                    // Only an error that leaves the outcome unknown keeps the request for a retry.
                    // Any other failure clears it, so the next press builds a new gift. The
                    // rethrow lets RunProfile show the message.
                    unsureDonation = e.Code == ClientErrorCodes.Network || e.Status >= 500 ? request : null;
                    throw;
                }
            });
        }

        private void Unfriend()
        {
            var friend = profileId is { } id ? friends.Find(id) : null;
            if (friend is null) return;
            // The first press only arms the confirmation and changes the button text. ShowList and
            // ShowProfile both disarm it again.
            if (!confirmUnfriend)
            {
                confirmUnfriend = true;
                unfriend.text = $"Really unfriend {friend.Username}?";
                return;
            }
            var userId = friend.UserId;
            RunProfile(async () =>
            {
                await api.RemoveFriendAsync(userId);
                // The panel returns to the list before the directory reload. RunProfile, unlike
                // Run, does not refresh the directory by itself, so the reload here is what
                // removes the friend from the list.
                ShowList();
                ShowMessage($"{friend.Username} is no longer your friend.", error: false);
                await friends.RefreshAsync();
            });
        }

        private void SetDonateMessage(string text, bool error)
        {
            donateMessage.text = text ?? "";
            donateMessage.EnableInClassList("friends-message--error", error);
            donateMessage.style.display = string.IsNullOrEmpty(text) ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// <summary>
        /// Sends a no-op through Run to reuse its busy guard, its directory reload and its error
        /// display.
        /// </summary>
        private void Refresh() => Run(() => Task.CompletedTask);

        private async void Run(Func<Task> action, string success = null)
        {
            // A second action started while one is running is dropped silently rather than queued.
            if (busyCount > 0) return;
            var startedIn = epoch;
            SetBusy(1);
            try
            {
                await action();
                // Any success message from before Close is discarded, but the directory reload
                // still runs afterwards.
                if (success is not null && startedIn == epoch) ShowMessage(success, error: false);
                await friends.RefreshAsync();
            }
            catch (Exception e)
            {
                // A refresh that came back after the panel closed must not print an error
                // into a panel the player has already dismissed.
                if (startedIn == epoch) ShowMessage(ClientText.ErrorMessage(e));
            }
            finally
            {
                SetBusy(-1);
            }
        }

        private async void RunProfile(Func<Task> action)
        {
            if (busyCount > 0) return;
            var startedIn = epoch;
            SetBusy(1);
            // Errors appear in the profile's gift message line rather than the list message, since
            // this path serves donating and unfriending.
            try { await action(); }
            catch (Exception e) { if (startedIn == epoch) SetDonateMessage(ClientText.ErrorMessage(e), error: true); }
            finally { SetBusy(-1); }
        }

        private void SetBusy(int change)
        {
            // The counter is clamped at zero, so extra decrements cannot leave it negative. A
            // change of zero only reapplies the enabled state. Run goes 0 to 1 on start and back
            // to 0 in its finally, which re-enables the buttons.
            busyCount = Math.Max(0, busyCount + change);
            var enabled = busyCount == 0;
            add.SetEnabled(enabled);
            donate.SetEnabled(enabled);
            unfriend.SetEnabled(enabled);
            list.SetEnabled(enabled);
        }

        private static VisualElement Row(string name, string detail)
        {
            var row = new VisualElement();
            row.AddToClassList("friend-row");
            var text = new VisualElement();
            text.AddToClassList("friend-text");
            var nameLabel = new Label(name);
            nameLabel.AddToClassList("friend-name");
            var detailLabel = new Label(detail);
            detailLabel.AddToClassList("friend-detail");
            text.Add(nameLabel);
            text.Add(detailLabel);
            row.Add(text);
            return row;
        }

        private static Label Caption(string text)
        {
            var label = new Label(text);
            label.AddToClassList("caption");
            label.AddToClassList("friends-caption");
            return label;
        }

        private static Button SmallButton(string text, Action clicked)
        {
            var button = new Button(clicked) { text = text };
            button.AddToClassList("table-button");
            return button;
        }
    }
}
