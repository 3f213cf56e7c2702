using System;
using System.Collections.Generic;
using System.Globalization;

namespace Zennorio.Translation3
{
    /// <summary>
    /// Provides comparison for languages using the <see cref="CultureInfo.Name"/> and ordinal semantics.
    /// </summary>
    public class LanguageComparer : IEqualityComparer<CultureInfo>
    {
        /// <summary>
        /// Provides a simple instance for this class.
        /// </summary>
        public static readonly LanguageComparer Default = new LanguageComparer();

        /// <summary>
        /// Two nulls compare equal. Matching is by exact name only, so "en" and "en-US" are
        /// different languages here.
        /// </summary>
        public bool Equals(CultureInfo x, CultureInfo y) => string.Equals(x?.Name, y?.Name, StringComparison.Ordinal);

        /// <summary>
        /// Null hashes like an empty name, as the ordinal comparer returns zero for null, keeping
        /// it consistent with Equals.
        /// </summary>
        public int GetHashCode(CultureInfo lang) => StringComparer.Ordinal.GetHashCode(lang?.Name);
    }
}
