/*
 * Holds two public, mutable values as a serializable pair whose equality and hash code are both
 * based on the two elements.
 */
using System;

namespace Cydato
{
    [Serializable]
    class Pair<T1, T2>
    {
        public T1 first;
        public T2 second;

        public Pair(T1 a1, T2 a2)
        {
            first = a1;
            second = a2;
        }
        public Pair()
        {
        }
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            // Requires the exact runtime type, so a derived pair never equals a base pair, and the
            // cast below cannot yield null.
            if (GetType() != obj.GetType())
                return false;

            Pair<T1, T2> c = obj as Pair<T1, T2>;
            return object.Equals(first, c.first) && object.Equals(second, c.second);
        }
        public override int GetHashCode()
        {
            int hash = 17;
            // A null element adds 0; for example, element hashes 3 and 5 give (17*31+3)*31+5 =
            // 16435.
            hash = hash * 31 + (first == null ? 0 : first.GetHashCode());
            hash = hash * 31 + (second == null ? 0 : second.GetHashCode());
            return hash;
        }
        public override string ToString()
        {
            return "Pair " + first + " : " + second;
        }

    }
}
