// Stand-in for the native charting host's IApplication: its log and its history data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace fox.api
{
    public struct IApplication
    {
        /// <summary>
        /// Writes to standard error, not Console.Out, which SetDebugMode(true) points back here.
        /// </summary>
        public void WriteLog(string line)
        {
            Console.Error.WriteLine(line);
        }

        /// <summary>
        /// Reads history/&lt;longCode&gt;_&lt;period&gt;.csv under the current folder, one bar a
        /// line: time, then the eight values in HistoryData's constructor order. Split adjustment
        /// is the host's own work and is not done.
        /// </summary>
        public List<HistoryData> GetHistoryData(string longCode, PeriodType period, SplitType split)
        {
            var bars = new List<HistoryData>();
            foreach (var line in File.ReadAllLines(Path.Combine("history", longCode + "_" + period + ".csv")))
            {
                var fields = line.Split(',');
                var values = fields.Skip(1).Select(f => float.Parse(f, CultureInfo.InvariantCulture)).ToArray();
                bars.Add(new HistoryData(DateTime.Parse(fields[0], CultureInfo.InvariantCulture), values[0], values[1], values[2], values[3], values[4], values[5], values[6], values[7]));
            }
            return bars;
        }
    }
}
