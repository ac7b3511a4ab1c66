/*
 * Stand-in for Unity.Collections' fixed strings: a UTF-8 string with a byte capacity (29, 61 and
 * 4093 bytes), throwing when a value does not fit, as the package does.
 */
using System;
using System.Text;

namespace Unity.Collections
{
    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>
    {
        public const int UTF8MaxLengthInBytes = 29;
        /// <summary>
        /// The text is held as a managed string reference, so this struct is not unmanaged the way
        /// Unity's fixed strings are, whose bytes sit inline in the struct; it cannot be used where
        /// an unmanaged type is required.
        /// </summary>
        readonly string value;
        public FixedString32Bytes(string source) => value = FixedStrings.Check(source, UTF8MaxLengthInBytes);
        public int Length => FixedStrings.Bytes(value);
        public override string ToString() => value ?? "";
        public bool Equals(FixedString32Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString32Bytes other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
        public static implicit operator FixedString32Bytes(string s) => new(s);
    }

    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        public const int UTF8MaxLengthInBytes = 61;
        readonly string value;
        public FixedString64Bytes(string source) => value = FixedStrings.Check(source, UTF8MaxLengthInBytes);
        public int Length => FixedStrings.Bytes(value);
        public override string ToString() => value ?? "";
        public bool Equals(FixedString64Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString64Bytes other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
        public static implicit operator FixedString64Bytes(string s) => new(s);
    }

    public struct FixedString4096Bytes : IEquatable<FixedString4096Bytes>
    {
        public const int UTF8MaxLengthInBytes = 4093;
        readonly string value;
        public FixedString4096Bytes(string source) => value = FixedStrings.Check(source, UTF8MaxLengthInBytes);
        public int Length => FixedStrings.Bytes(value);
        public override string ToString() => value ?? "";
        public bool Equals(FixedString4096Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString4096Bytes other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
        public static implicit operator FixedString4096Bytes(string s) => new(s);
    }

    static class FixedStrings
    {
        internal static int Bytes(string s) => s == null ? 0 : Encoding.UTF8.GetByteCount(s);
        internal static string Check(string s, int capacity) =>
            Bytes(s) <= capacity ? s ?? "" : throw new ArgumentException($"String is {Bytes(s)} UTF-8 bytes; the capacity is {capacity}.");
    }
}
