/*
 * Lets collections treat alternatives as equal when their Value strings match case-insensitively
 * under the invariant culture, hashing with the same comparer so equal values share one hash.
 */
using CECommon.Interfaces;
using System;
using System.Collections.Generic;

namespace CEActExtraction
{
    internal class AlternativeEqualityComparer : IEqualityComparer<IAlternative>
    {
        public bool Equals(IAlternative x, IAlternative y)
        {
            return x.Value.Equals(y.Value, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Hashes the value ignoring case, as Equals compares it.
        /// </summary>
        public int GetHashCode(IAlternative obj)
        {
            return StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj.Value);
        }
    }
}
