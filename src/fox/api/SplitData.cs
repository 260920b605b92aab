/*
 * A record with a boxed time value, as in HistoryData, and five float fields that the constructor
 * sets in the order it takes them.
 */
using System;

namespace fox.api
{
    public class SplitData
    {
        public ValueType time;

		public SplitData( ValueType time, float hg, float pg, float pgj, float hl, float zf )
		{
            this.time = time;
            this.hg = hg;
			this.pg = pg;
			this.pgj = pgj;
			this.hl = hl;
			this.zf = zf;
		}

		public float hg;
		public float pg;
		public float pgj;
		public float hl;
		public float zf;
	}
}
