/*
 * An inclusive range of values from Start to Stop, optionally with the items that were grouped
 * into it. The static RangeInfo class creates ranges and counts the values of int and long ranges.
 */
using System.Collections.Generic;

namespace SolriNix.Public.Basics
{
    public class RangeInfo<T>
    {
        public RangeInfo(T start, T stop)
        {
            this.Start = start;
            this.Stop = stop;
        }

        public T Start { get; private set; }

        public T Stop { get; private set; }

        public override string ToString()
        {
            return Start + ".." + Stop;
        }
    }

    public class RangeInfo<TRange, TItems> : RangeInfo<TRange>
    {
        public RangeInfo(TRange start, TRange stop, List<TItems> group)
            : base(start, stop)
        {
            this.Group = group;
        }

        /// <summary>
        /// The items of the range, or null when none were collected.
        /// </summary>
        public List<TItems> Group { get; private set; }
    }

    public static class RangeInfo
    {
        public static RangeInfo<T> Create<T>(T start, T stop)
        {
            return new RangeInfo<T>(start, stop);
        }

        public static RangeInfo<TRange, TItems> Create<TRange, TItems>(TRange start, TRange stop, List<TItems> group)
        {
            return new RangeInfo<TRange, TItems>(start, stop, group);
        }

        /// <summary>
        /// Both ends count: 5..7 holds 3 values.
        /// </summary>
        public static int Count(this RangeInfo<int> range)
        {
            return range.Stop - range.Start + 1;
        }

        public static long Count(this RangeInfo<long> range)
        {
            return range.Stop - range.Start + 1;
        }
    }
}
