/*
 * Keeps a snapshot of the signed-in player's friends, replaced whole by each load and announced
 * through Changed. RefreshAsync shares a single load among callers, while Clear bumps an epoch so
 * a load begun before sign-out cannot write into the emptied list.
 */
namespace Casino.Client.Friends;

using Casino.Client.Api;
using Casino.Shared.Contracts;
using System;
using System.Threading.Tasks;

/// <summary>The signed-in player's live friends list, loaded once and then kept current by push events.</summary>
public sealed class FriendsDirectory(ApiClient api)
{
    private readonly ApiClient api = api ?? throw new ArgumentNullException(nameof(api));
    private Task? refreshInFlight;
    /// <summary>
    /// Bumped by Clear; each load carries the value it started with and is kept only if it still
    /// matches.
    /// </summary>
    private int epoch;

    public FriendsResponse Current { get; private set; } = new();
    public event Action? Changed;

    public bool IsFriend(Guid userId) => Find(userId) is not null;

    public FriendDto? Find(Guid userId)
    {
        foreach (var friend in Current.Friends)
            if (friend.UserId == userId)
                return friend;
        return null;
    }

    /// <summary>One load at a time; a caller arriving mid-load gets that load rather than a second request.</summary>
    public Task RefreshAsync()
    {
        // A finished or absent load starts a fresh one; otherwise the one in flight is returned.
        if (refreshInFlight is null || refreshInFlight.IsCompleted)
            refreshInFlight = LoadAsync(epoch);
        return refreshInFlight;
    }

    /// <summary>Sign-out: empty the list, and drop the load that may still be coming back.</summary>
    public void Clear()
    {
        epoch++;
        refreshInFlight = null;
        Current = new FriendsResponse();
        Changed?.Invoke();
    }

    private async Task LoadAsync(int startedIn)
    {
        var snapshot = await api.GetFriendsAsync();
        // A stale or null snapshot leaves Current as it is and raises no Changed.
        if (startedIn != epoch || snapshot is null)
            return;
        Current = snapshot;
        Changed?.Invoke();
    }
}
