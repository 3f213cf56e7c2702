/*
 * Provides atomic read, write and compare-and-set helpers built on Interlocked, for bool flags
 * stored as int and for reference fields. A bool is kept as 1 for true and 0 for false, and every
 * read treats only 1 as true.
 */
using System.Threading;

namespace Zennorio.Bluetooth
{
    internal static class BtUtils
    {
        private const int TRUE = 1, FALSE = 0;

        private static bool Convert(int value)
            => value == TRUE;

        private static int Convert(bool value)
            => value ? TRUE : FALSE;

        #region Int/Bool
        /// <summary>
        /// CompareExchange of 0 with 0 never changes the field but returns its current value, which
        /// gives a fenced atomic read.
        /// </summary>
        internal static bool Get(
            this ref int field
        ) => Convert(
            Interlocked.CompareExchange(
                ref field,
                FALSE, FALSE
            )
        );

        /// <summary>
        /// Returns the previous value; for example, Set(true) returning false means this call
        /// turned the flag on.
        /// </summary>
        internal static bool Set(
            this ref int field,
            bool newValue
        ) => Convert(
            Interlocked.Exchange(
                ref field,
                Convert(newValue)
            )
        );

        internal static bool TrySet(
            this ref int field,
            bool newValue,
            bool ifEquals
        ) {
            int newValue_conv = Convert(newValue);
            int ifEquals_conv = Convert(ifEquals);
            int res = Interlocked.CompareExchange(
                ref field,
                newValue_conv,
                ifEquals_conv
            );
            // True only when the field held ifEquals and was swapped; for example, TrySet(true,
            // false) on a field holding 1 leaves it at 1 and returns false.
            return res == ifEquals_conv;
        }

        #endregion Int/Bool

        #region Reference

        internal static T Get<T>(
            ref T field
        ) where T : class
        => Interlocked.CompareExchange(
            ref field,
            null, null
        );

        internal static T Set<T>(
            ref T field, T newValue
        )  where T : class
        => Interlocked.Exchange(
            ref field,
            newValue
        );

        internal static bool TrySetIfNull<T>(
            ref T field,
            T newValue
        )  where T : class
        {
            T res = Interlocked.CompareExchange(
                ref field,
                newValue,
                null
            );
            // True means this call installed newValue; a caller that lost the race gets false.
            return res == null;
        }

        internal static void Set<T>(
            ref T field,
            T newValue,
            T ifEquals,
            out T oldValue
        )  where T : class
        {
            // The swap happened only if oldValue is the same reference as ifEquals.
            oldValue = Interlocked.CompareExchange(
                ref field,
                newValue,
                ifEquals
            );
        }

        #endregion Reference
    }
}
