/*
 * Turns a seed into a repeatable stream of unbiased integers. Next takes 32-bit values from
 * NextUInt32, which serves them from a 32-byte block. When that block runs out, NextBlock hashes
 * the seed with the counter and then advances the counter. The counter and block position are the
 * only changing state, so two instances with the same seed give identical draws when called in the
 * same order.
 */
using System;
using System.Security.Cryptography;

namespace Casino.Games.Random;

/// <summary>
/// A random source whose numbers are fixed by its seed: the same seed always
/// gives the same numbers, in the same order.
///
/// Each block is the SHA256 of the seed with an eight-byte little-endian
/// counter appended to it, and is read four bytes at a time, little-endian.
/// Values that would bias a bounded draw are thrown away and drawn again.
/// </summary>
public sealed class SeededRandom : IRandomSource, IDisposable
{
    /// <summary>
    /// This is the length of seeds made by NewSeed. The constructor accepts a seed of any non-empty
    /// length.
    /// </summary>
    public const int SeedLength = 32;

    private readonly byte[] _input;
    private readonly byte[] _block = new byte[32];
    private readonly SHA256 _sha = SHA256.Create();
    private ulong _counter;
    /// <summary>
    /// Starting at the block's length forces the first draw to compute block zero.
    /// </summary>
    private int _blockPos = 32;

    public SeededRandom(byte[] seed)
    {
        if (seed == null || seed.Length == 0) throw new ArgumentException("Seed must not be empty.", nameof(seed));
        // The eight spare bytes at the end hold the counter that NextBlock writes.
        _input = new byte[seed.Length + 8];
        Buffer.BlockCopy(seed, 0, _input, 0, seed.Length);
    }

    public static byte[] NewSeed()
    {
        var seed = new byte[SeedLength];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(seed);
        return seed;
    }

    public int Next(int maxExclusive)
    {
        if (maxExclusive <= 0) throw new ArgumentOutOfRangeException(nameof(maxExclusive), "Must be positive.");

        // Random bytes range over [0, 2^32), which rarely divides evenly by the bound
        // asked for. Throw out the values that would land beyond the last complete
        // multiple so every number up to the bound is equally likely.
        ulong bound = (ulong)maxExclusive, limit = 0x1_0000_0000UL - 0x1_0000_0000UL % bound;
        while (true)
        {
            var value = NextUInt32();
            if (value < limit) return (int)(value % bound);
        }
    }

    public void Dispose() => _sha.Dispose();

    private uint NextUInt32()
    {
        if (_blockPos + 4 > _block.Length) NextBlock();
        var value = (uint)(_block[_blockPos] | _block[_blockPos + 1] << 8 | _block[_blockPos + 2] << 16 | _block[_blockPos + 3] << 24);
        _blockPos += 4;
        return value;
    }

    private void NextBlock()
    {
        var counterPos = _input.Length - 8;
        // The first block uses counter 0, the next 1, and so on. Each block yields eight values.
        for (var i = 0; i < 8; i++) _input[counterPos + i] = (byte)(_counter >> 8 * i);
        _counter++;

        var block = _sha.ComputeHash(_input);
        Buffer.BlockCopy(block, 0, _block, 0, _block.Length);
        _blockPos = 0;
    }
}
