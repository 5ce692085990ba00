/*
 * Parses comma-separated text with the given parser: one line becomes a one-dimensional array, and
 * several lines become a rectangular matrix with one row per line.
 */
using System;
using System.Linq;

namespace Selvera.Spectro.BLECommunicator
{
    internal static class GenEx
    {
        internal static T[] LineToArray<T>(string line, Func<string, T> parser)
        {
            var chars = new char[] { ' ', ',' };
            // Spaces and commas are trimmed from both ends first, so " 1,2,3, " splits into 1, 2
            // and 3 without an empty trailing field.
            var arrayAttrs = line.Trim(chars).Split(new char[] { ',' }).Select(y => parser(y));
            return arrayAttrs.ToArray();
        }
        internal static T[,] LinesToMatrix<T>(string[] lines, Func<string, T> parser)
        {
            var chars = new char[] { ' ', ',' };
            var allLinesArray = lines.Select(x => x.Trim(chars).Split(new char[] { ',' }));
            var array1 = allLinesArray.Select(ys => ys.Select(y => parser(y)).ToArray());
            // Lines with differing field counts make this throw ArgumentException.
            return ArrayExtensions.CreateRectangularArray(array1.ToList());
        }
    }
}
