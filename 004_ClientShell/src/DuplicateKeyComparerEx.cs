/*
 * Orders keys ascending by negating y.CompareTo(x), and never returns zero, so equal keys compare
 * as greater and never as equal.
 */
using System;
using System.Collections.Generic;

namespace ClientShell
{
    public class DuplicateKeyComparerEx<TKey> : System.Collections.Generic.IComparer<TKey>
                               where TKey : IComparable
    {
        public int Compare(TKey x, TKey y)
        {
            int result = y.CompareTo(x);

            if (result == 0)
                return 1;   // Handle equality as beeing greater
            else
                return -result;
        }
    }
}
