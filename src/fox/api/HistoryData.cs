/*
 * One bar of history as returned by the host: a boxed time value, then open, high, low and close
 * prices, volume, amount, settlement and open interest as floats.
 */
using System;

namespace fox.api
{
    public class HistoryData
    {
        /// <summary>
        /// Boxed, so Application.GetHistoryData can compare it with Comparer.Default against the
        /// range bounds.
        /// </summary>
        public ValueType time;

        public float open;
        public float hight;
        public float low;
        public float close;
        public float vol;
        public float amount;
        public float settle;
        public float OpenInterest;

        public HistoryData( ValueType time, float open, float hight, float low, float close, float vol, float amount, float settle, float OpenInterest )
        {
            this.time = time;
            this.open = open;
            this.hight = hight;
            this.low = low;
            this.close = close;
            this.amount = amount;
            this.vol = vol;
            this.settle = settle;
            this.OpenInterest = OpenInterest;
        }
    }
}
