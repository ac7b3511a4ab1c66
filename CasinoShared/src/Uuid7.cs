/*
 * Builds version-7 GUIDs from a Unix-millisecond timestamp and 74 random bits from the
 * cryptographic random generator. New stamps the current UTC time, and At uses a given time.
 */
using System;
using System.Security.Cryptography;

namespace Casino.Shared;

/// <summary>
/// UUIDv7 generation — a Unix-millisecond timestamp followed by random bits, so ids are unique and
/// roughly time-ordered.
/// </summary>
public static class Uuid7
{
    public static Guid New() => At(DateTimeOffset.UtcNow);

    public static Guid At(DateTimeOffset time)
    {
        var ms = time.ToUnixTimeMilliseconds();
        var rnd = new byte[10];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(rnd);

        // Guid's (int, short, short, byte[]) constructor prints its first three fields as
        // big-endian hex, so the 48-bit ms value leads the string. For example, ms 0x0123456789AB
        // gives d1 0x01234567 and d2 0x89AB.
        var d1 = (int)(ms >> 16);                      // 4 bytes: ms >> 16
        var d2 = (short)(ms & 0xFFFF);                 // 2 bytes: low 16 ms bits
        // Only the low 4 bits of rnd[0] are kept, so the top nibble always reads 7.
        var d3 = (short)(0x7000 | ((rnd[0] & 0x0F) << 8) | rnd[1]);   // version 7 + 12 random bits
        var d4 = new byte[8];
        Array.Copy(rnd, 2, d4, 0, 8);
        // The top two bits become binary 10, leaving 62 random bits in d4.
        d4[0] = (byte)(0x80 | (d4[0] & 0x3F));         // RFC4122 variant
        return new Guid(d1, d2, d3, d4);
    }
}
