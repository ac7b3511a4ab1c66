/*
 * Encrypts and decrypts strings through the Windows DPAPI calls in crypt32.dll. Protect turns
 * UTF-8 bytes into Base64 ciphertext, and Unprotect reverses it. Both go through Run, which copies
 * the bytes into unmanaged memory, makes the call and copies the result back. Every failure comes
 * back as null rather than an exception, so callers fall back to a plain value or treat the
 * session as absent.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace Casino.Client.Api
{
    /// <summary>
    /// Windows DPAPI (CryptProtectData) for small blobs: binds the ciphertext to the
    /// current user account, so a copied PlayerPrefs store is useless elsewhere.
    /// </summary>
    /// <remarks>
    /// Per-user data-at-rest protection with no user prompt. On non-Windows
    /// platforms <see cref="IsAvailable"/> is false and callers fall back to the
    /// plain value.
    /// </remarks>
    internal static class WindowsDataProtection
    {
        /// <summary>UI forbidden: never pop a prompt from a background call.</summary>
        private const int UiForbidden = 1;

        /// <summary>
        /// Checks only the running platform. Protect does not consult it, so callers check it
        /// first.
        /// </summary>
        public static bool IsAvailable
            => Application.platform == RuntimePlatform.WindowsPlayer
                || Application.platform == RuntimePlatform.WindowsEditor;

        public static string Protect(string text)
        {
            var protectedBytes = Run(Encoding.UTF8.GetBytes(text), protect: true);
            return protectedBytes == null ? null : Convert.ToBase64String(protectedBytes);
        }

        public static string Unprotect(string base64)
        {
            // Returns null on other platforms, so a protected value copied there reads as no
            // session.
            if (!IsAvailable)
            {
                return null;
            }

            try
            {
                var plainBytes = Run(Convert.FromBase64String(base64), protect: false);
                return plainBytes == null ? null : Encoding.UTF8.GetString(plainBytes);
            }
            catch (FormatException)
            {
                return null; // corrupt or not protected — treat as no session
            }
        }

        private static byte[] Run(byte[] data, bool protect)
        {
            // Allocates at least one byte so an empty string still gets a valid pointer; Size
            // stays the real length, which is zero in that case.
            var input = new DataBlob { Size = data.Length, Data = Marshal.AllocHGlobal(Math.Max(1, data.Length)) };
            DataBlob output = default;
            try
            {
                Marshal.Copy(data, 0, input.Data, data.Length);

                var ok = protect
                    ? CryptProtectData(ref input, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref output)
                    : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref output);
                // A false result, such as from ciphertext made under another user account, becomes
                // null.
                if (!ok)
                {
                    return null;
                }

                var result = new byte[output.Size];
                // Windows allocates the output buffer, so it is copied out here and later freed
                // with LocalFree in the finally block.
                Marshal.Copy(output.Data, result, 0, output.Size);
                return result;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // These exceptions are thrown when the Windows libraries are absent, so a call on
                // another platform returns null instead of crashing.
                return null;
            }
            finally
            {
                // Runs on every path, including after an exception, so neither buffer leaks.
                Marshal.FreeHGlobal(input.Data);
                if (output.Data != IntPtr.Zero)
                {
                    LocalFree(output.Data);
                }
            }
        }

        // --- crypt32.dll / kernel32.dll ----------------------------------------

        private struct DataBlob
        {
            /// <summary>
            /// The field order matches the native blob layout: a byte count followed by a pointer
            /// to the data.
            /// </summary>
            public int Size;
            public IntPtr Data;
        }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref DataBlob dataIn, string description, IntPtr entropy, IntPtr reserved,
            IntPtr prompt, int flags, ref DataBlob dataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(
            ref DataBlob dataIn, IntPtr description, IntPtr entropy, IntPtr reserved,
            IntPtr prompt, int flags, ref DataBlob dataOut);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr handle);
    }
}
