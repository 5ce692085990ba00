/*
 * Byte and sequence helpers for building payloads in fluent chains: values become byte sequences,
 * sequences are cut or padded to an exact length, and sequences are split into batches. The sizing
 * methods call Count() several times, so a lazy source is enumerated more than once. The batch
 * methods are iterators and run only when their result is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selvera.Spectro.BLECommunicator
{
    static class LinqExtensions
    {
        /// <summary>
        /// Applies func to the sequence and returns its result, so any transformation can sit
        /// inside a chain of extension calls.
        /// </summary>
        public static IEnumerable<byte> Absorb(this IEnumerable<byte> input, Func<IEnumerable<byte>, IEnumerable<byte>> func)
        {
            return func(input);
        }
        /// <summary>
        /// Keeps the first size bytes or pads on the left with filler; for example {1,2} with size
        /// 4 gives {0,0,1,2}, and {1,2,3} with size 2 gives {1,2}.
        /// </summary>
        public static IEnumerable<byte> MakeSizePrefixFiller(this IEnumerable<byte> input, int size, byte filler = 0)
        {
            if (input.Count() > size)
                return input.Take(size);
            else if (input.Count() < size)
                return Enumerable.Repeat(filler, size - input.Count()).Concat(input);

            return input;
        }
        /// <summary>
        /// Pads on the right instead of the left, so {1,2} with size 4 gives {1,2,0,0}.
        /// </summary>
        public static IEnumerable<byte> MakeSizeAppendFiller(this IEnumerable<byte> input, int size, byte filler = 0)
        {
            if (input.Count() > size)
                return input.Take(size);
            else if (input.Count() < size)
                return input.Concat(Enumerable.Repeat(filler, size - input.Count()));

            return input;
        }
        public static IEnumerable<T> MakeSize<T>(this IEnumerable<T> input, int size)
        {
            if (input.Count() >= size)
                return input.Take(size);

            IEnumerable<T> filler = (from a in Enumerable.Range(0, size - input.Count()) select default(T));

            return input.Concat(filler);

        }

        public static IEnumerable<T> ToEnumerable<T>(this T b)
        {
            yield return b;
        }
        public static IEnumerable<byte> ToEnumerable(this UInt16 v)
        {
            // Bytes come in the platform's order as reported by BitConverter.IsLittleEndian, least
            // significant first on little-endian machines.
            return BitConverter.GetBytes(v);
        }
        public static IEnumerable<byte> ToEnumerable(this UInt32 v)
        {
            return BitConverter.GetBytes(v);
        }
        public static IEnumerable<byte> ToEnumerable(this byte b)
        {
            yield return b;
        }
        public static IEnumerable<T[]> ToEnumerableEnumerable<T>(this T b)
        {
            yield return new[] { b };
        }

        // http://stackoverflow.com/questions/1990978/is-there-a-c-sharp-linq-extension-method-to-append-an-item-to-a-collection/1991027#1991027
        public static List<T> Append<T>(this List<T> collection, T item)
        {
            collection.Add(item);
            return collection;
        }

        public static List<T> AppendAll<T>(this List<T> collection, List<T> items)
        {
            collection.AddRange(items);
            return collection;
        }
        // http://stackoverflow.com/questions/419019/split-list-into-sublists-with-linq
        public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> collection, int batchSize)
        {
            List<T> nextbatch = new List<T>(batchSize);
            foreach (T item in collection)
            {
                nextbatch.Add(item);
                if (nextbatch.Count == batchSize)
                {
                    // A new list is started after each yield, so a batch already handed out stays
                    // unchanged; with batchSize 0 the count never matches and all items come back
                    // as one batch.
                    yield return nextbatch;
                    nextbatch = new List<T>(batchSize);
                }
            }
            if (nextbatch.Count > 0)
                yield return nextbatch;
        }
        public static IEnumerable<IEnumerable<T>> BatchWithEqualSize<T>(this IEnumerable<T> collection, int batchSize, T pad)
        {
            List<T> nextbatch = new List<T>(batchSize);
            foreach (T item in collection)
            {
                nextbatch.Add(item);
                if (nextbatch.Count == batchSize)
                {
                    yield return nextbatch;
                    nextbatch = new List<T>(batchSize);
                }
            }
            if (nextbatch.Count > 0)
            {
                // Pads the last partial batch to batchSize; for example five items with size 2
                // give [a,b], [c,d], [e,pad].
                int i = batchSize - nextbatch.Count();
                IEnumerable<T> fill = Enumerable.Repeat<T>(pad, i);
                nextbatch.AddRange(fill);
                yield return nextbatch;
            }
        }

    }
}
