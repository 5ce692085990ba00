/*
 * Branches on the success flag in Item1: success receives the remaining items, and failure
 * receives nothing. Exactly one of them runs and supplies the result.
 */
using System;

namespace Selvera.Spectro.BLECommunicator
{
    internal static class TupleExtensions
    {
        internal static TResult Apply<T1, TResult>(this Tuple<bool, T1> input, Func<T1, TResult> success, Func<TResult> failure)
        {
            // For example, (true, x) calls success(x), while (false, x) calls failure() and x is
            // ignored.
            if (input.Item1)
            {
                return success(input.Item2);
            }
            return failure();
        }

        internal static TResult Apply<T1, T2, TResult>(this Tuple<bool, T1, T2> input, Func<T1, T2, TResult> success, Func<TResult> failure)
        {
            if (input.Item1)
            {
                return success(input.Item2, input.Item3);
            }
            return failure();
        }
    }
}
