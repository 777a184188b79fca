/*
 * Wraps a ushort id so it converts to and from ushort implicitly and compares, prints and hashes
 * by that value alone.
 */
namespace Together
{
    using System;

    /// <summary>Mutant way of sending EntityLogic ids over LiteEntitySystem</summary>
    public struct knetid : IEquatable<knetid>
    {
        public knetid(ushort id)
        {
            this.id = id;
        }

        public static implicit operator ushort(knetid id) => id.id;
        public static implicit operator knetid(ushort id) => new knetid(id);

        public ushort id;

        public override string ToString() => id.ToString();
        public bool Equals(knetid other) => id.Equals(other.id);

        public override bool Equals(object other)
        {
            if (other is knetid)
            {
                return ((knetid)other).id == id;
            }
            return false;
        }

        /// <summary>
        /// Widening the ushort to int gives each id its own hash code.
        /// </summary>
        public override int GetHashCode() => id;
    }
}
