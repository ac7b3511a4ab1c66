/*
 * Persists the refresh token in PlayerPrefs under a key built from the server URL, plus the data
 * path in the editor, plus a per-process slot. The constructor hashes that scope with FNV-1a and
 * claims the first free named mutex for it, so a second running copy gets its own key. Static maps
 * keep one claim per scope for the life of the process. Save wraps the value through
 * WindowsDataProtection when it can and marks it with a prefix; Load undoes this and returns
 * unprefixed values as stored.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Casino.Client.Api
{
    /// <summary>
    /// Persists the refresh token to PlayerPrefs, encrypted with DPAPI on Windows.
    /// </summary>
    /// <remarks>
    /// Keyed by the API base URL: parallel dev instances pointing at different DBs
    /// must not overwrite each other's session (see <c>docs/client-architecture.md</c>,
    /// section 8).
    ///
    /// On Windows the token is wrapped in DPAPI (<see cref="WindowsDataProtection"/>):
    /// the entry stays readable only to the current user account, so copying
    /// PlayerPrefs out of the registry or the data dir yields opaque bytes and the
    /// thief cannot resume the session. The refresh token is also one-use, so a
    /// plaintext copy is exactly the kind of replay the server treats as theft.
    /// PlayerPrefs is still the backing store; only the value is protected. On other
    /// platforms the value stays plain.
    ///
    /// Must be constructed on the main thread (PlayerPrefs is main-thread-only).
    /// </remarks>
    public sealed class PlayerPrefsTokenStore : ITokenStore
    {
        /// <summary>
        /// Fixed for the instance's lifetime. It is casino.refreshToken. followed by eight hex
        /// digits for the first copy, with .2 appended for a copy holding slot 2.
        /// </summary>
        private readonly string key;

        /// <summary>Marks a value as DPAPI-wrapped so plain legacy values stay readable.</summary>
        private const string ProtectedPrefix = "dpapi:";

        /// <summary>
        /// Mutexes held for this process's lifetime, so a second instance talking to
        /// the same server sees its slot as taken. Kernel mutexes vanish with the
        /// process — no stale lock to clean up after a crash.
        /// </summary>
        private static readonly List<Mutex> HeldSlots = new List<Mutex>();

        /// <summary>
        /// The slot suffix claimed per server. One instance talks to one server, so
        /// the claim is stable: an instance must never switch stores mid-session,
        /// because the refresh token living in the other store would be silently lost.
        /// </summary>
        private static readonly Dictionary<string, string> ClaimedSlots = new Dictionary<string, string>();

        public PlayerPrefsTokenStore(string apiBaseUrl)
        {
            var scope = apiBaseUrl;
            if (Application.isEditor)
            {
                // Editor copies of the same project share one PlayerPrefs store, so
                // they collided and logged each other out. dataPath is what makes
                // them distinct.
                scope = scope + "|" + Application.dataPath;
            }

            // The x8 format gives eight zero-padded lowercase hex digits, and the same scope
            // always hashes to the same value across restarts.
            var scopeHash = Fnv1a(scope).ToString("x8");
            key = "casino.refreshToken." + scopeHash + SlotSuffix(scopeHash);
        }

        /// <summary>
        /// The suffix for this process's slot on the server: the first free one wins.
        /// </summary>
        /// <remarks>
        /// Mutexes rather than a file: a process that dies takes its claim with it,
        /// and a file would need the same locking anyway.
        /// </remarks>
        private static string SlotSuffix(string scopeHash)
        {
            // A second store built for the same scope in this process reuses the claim. Taking
            // another slot would point it at a different key.
            if (ClaimedSlots.TryGetValue(scopeHash, out var claimed))
            {
                return claimed;
            }

            var suffix = ClaimSlot(scopeHash);
            ClaimedSlots[scopeHash] = suffix;
            return suffix;
        }

        private static string ClaimSlot(string scopeHash)
        {
            // Cap the hunt: a token store must never block startup.
            for (var slot = 0; slot < MaxSlots; slot++)
            {
                try
                {
                    // When createdNew is true, this process created and now owns the mutex. When
                    // it is false, another process already holds that name, so the loop tries the
                    // next slot.
                    var mutex = new Mutex(initiallyOwned: true,
                        "Casino.LoginSlot." + scopeHash + "." + slot, out var createdNew);
                    if (createdNew)
                    {
                        // Kept referenced in the static list so the slot stays taken until the
                        // process exits.
                        HeldSlots.Add(mutex);
                        // Slot 0 adds nothing, so a lone copy always uses the bare scope key; slot
                        // 3 appends .3.
                        return slot == 0 ? "" : "." + slot;
                    }
                    mutex.Dispose();
                }
                catch (System.Exception)
                {
                    // Named mutexes unavailable on this platform: fall back to the
                    // shared slot rather than failing to log in at all.
                    return "";
                }
            }

            // When all 16 slots are taken, this copy shares slot 0's key with the first copy.
            return "";
        }

        private const int MaxSlots = 16;

        public string Load()
        {
            // A missing key reads as empty, which the next branch turns into null as ITokenStore
            // requires.
            var stored = PlayerPrefs.GetString(key, string.Empty);
            if (!stored.StartsWith(ProtectedPrefix, System.StringComparison.Ordinal))
            {
                // Empty, or an un-prefixed (legacy/plain) value: return as is.
                return stored.Length == 0 ? null : stored;
            }

            // Yields null when decryption is impossible, such as a protected value read where
            // IsAvailable is false, or a corrupt value.
            return WindowsDataProtection.Unprotect(stored.Substring(ProtectedPrefix.Length));
        }

        public void Save(string refreshToken)
        {
            var stored = refreshToken;
            if (WindowsDataProtection.IsAvailable)
            {
                // A null result from a failed protect call falls back to storing the token
                // unprefixed rather than losing it.
                var protectedValue = WindowsDataProtection.Protect(refreshToken);
                if (protectedValue != null)
                {
                    stored = ProtectedPrefix + protectedValue;
                }
            }

            PlayerPrefs.SetString(key, stored);
            // Writes to disk at once, so a token rotated by a refresh survives a crash that comes
            // soon after.
            PlayerPrefs.Save();
        }

        public void Clear()
        {
            PlayerPrefs.DeleteKey(key);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// FNV-1a, a stable hash (string.GetHashCode is randomized per process in .NET,
        /// which would orphan the token on every restart).
        /// </summary>
        private static uint Fnv1a(string text)
        {
            unchecked
            {
                const uint offset = 2166136261;
                const uint prime = 16777619;
                var hash = offset;
                foreach (var c in text)
                {
                    // XORs each UTF-16 char into the hash, then multiplies by the FNV prime.
                    // Inside unchecked, the product wraps modulo 2^32.
                    hash = (hash ^ c) * prime;
                }
                return hash;
            }
        }
    }
}
