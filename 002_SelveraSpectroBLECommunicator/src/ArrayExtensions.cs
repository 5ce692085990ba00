/*
 * Generic helpers that split a sequence into runs and move data between jagged, one-dimensional
 * and rectangular arrays. Rectangular results are built row by row from equal-length rows. A
 * length check throws ArgumentException at the first row that differs from the first one. The
 * single-array overload reuses the list overload and then transposes its result. Flatten and
 * Transpose walk the same row-major index order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selvera.Spectro.BLECommunicator
{
    internal static class ArrayExtensions
    {
        /// <summary>
        /// Starts a new group when criterion matches an item and the current group is not empty, so
        /// the matching item heads the next group. For H,a,b,H,c with criterion "is H" the result
        /// is [H,a,b] then [H,c]. An empty source still yields one empty group.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Chunk<T>(this IEnumerable<T> source, Predicate<T> criterion)
        {
            var items = new List<T>();
            foreach (var line in source)
            {
                if (criterion(line) && items.Count() > 0)
                {
                    yield return items;
                    items = new List<T>();
                }
                items.Add(line);
            }
            yield return items;
        }

        /// <summary>
        /// 將二維陣列攤平成一維陣列
        /// </summary>
        public static T[] Flatten<T>(T[,] input)
        {
            T[] Output = new T[input.GetLength(1) * input.GetLength(0)];

            for (int i = 0; i < input.GetLength(0); i++)
            {
                for (int j = 0; j < input.GetLength(1); j++)
                {
                    // Row-major placement: in a 2×3 input, element [1,2] lands at 1*3+2 = 5.
                    Output[(i * input.GetLength(1)) + j] = input[i, j];
                }
            }
            return Output;
        }

        public static T[,] Transpose<T>(this T[,] input)
        {
            // The dimensions are swapped, so a 2×3 input gives a 3×2 output with input[i,j] stored
            // at output[j,i].
            T[,] output = new T[input.GetLength(1), input.GetLength(0)];
            for (int i = 0; i < input.GetLength(0); i++)
            {
                for (int j = 0; j < input.GetLength(1); j++)
                {
                    output[j, i] = input[i, j];
                }
            }
            return output;
        }

        public static T[,] CreateRectangularArray<T>(T[] array)
        {
            // Wraps the array as a single 1×n row and transposes it into an n×1 column, so [a,b,c]
            // becomes a 3×1 array.
            return CreateRectangularArray(new List<T[]>() { array }).Transpose();
        }
        public static T[,] CreateRectangularArray<T>(IList<T[]> arrays)
        {
            // The first row fixes the column count for every row, and an empty list fails here
            // when arrays[0] is read.
            int minorLength = arrays[0].Length;
            T[,] ret = new T[arrays.Count, minorLength];
            for (var i = 0; i < arrays.Count; i++)
            {
                var array = arrays[i];
                if (array.Length != minorLength)
                {
                    throw new ArgumentException
                        ("All arrays must be the same length");
                }
                for (var j = 0; j < minorLength; j++)
                {
                    ret[i, j] = array[j];
                }
            }
            return ret;
        }

        public static T[,] CreateRectangularArray<T>(this T[][] arrays)
        {
            int minorLength = arrays[0].Length;
            T[,] ret = new T[arrays.Length, minorLength];
            for (var i = 0; i < arrays.Length; i++)
            {
                var array = arrays[i];
                if (array.Length != minorLength)
                {
                    throw new ArgumentException
                        ("All arrays must be the same length");
                }
                for (var j = 0; j < minorLength; j++)
                {
                    ret[i, j] = array[j];
                }
            }
            return ret;
        }
        public static T[,] CreateRectangularArray<T>(this T[] array, int majorLength, int minorLength)
        {
            // Rows come from Batch(minorLength), and each must match the first row's length or the
            // jagged overload throws ArgumentException.
            return CreateRectangularArray(array.Batch(minorLength).Select(x => x.ToArray()).ToArray());
        }
    }
}
