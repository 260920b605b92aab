/*
 * Managed side of the host application: wraps a native IApplication pointer and forwards log lines
 * and history requests to it, filtering history by time in managed code. Construction hooks
 * WinForms thread exceptions to a message box and builds a LogWriter over a memory stream, linked
 * back to this object, so Console output can be routed into the host log.
 */
using System;
using System.Collections.Generic;

namespace fox.api
{
    public unsafe partial class Application : IDisposable
    {
        private IApplication* _IApplication = null;
        private LogWriter _logWriter;

		public Application( IApplication* app )
		{
            _IApplication = app;
            // ThreadException is a static event, so each Application built adds one more handler,
            // and one exception then shows that many boxes.
            System.Windows.Forms.Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(OnUnhandled);
            _logWriter = new LogWriter(new System.IO.MemoryStream());
            _logWriter.SetApplication(this);
        }

        public static void OnUnhandled(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
			System.Windows.Forms.MessageBox.Show(
                e.Exception.Message + "\r\n" + e.Exception.StackTrace,
                ".net异常"
            );
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        public void SetDebugMode(bool bDebug)
        {
            if (bDebug)
            {
                // In debug mode Console.Out is the LogWriter, whose WriteLine(string) goes to the
                // host log.
                System.Console.SetOut(_logWriter);
            }
            else
            {
                // In the other branch Console.Out ends up as an auto-flushing writer on the
                // process's standard output.
                System.Console.SetOut(_logWriter);
                System.IO.StreamWriter writer = new System.IO.StreamWriter(System.Console.OpenStandardOutput());
                writer.AutoFlush = true;
                System.Console.SetOut(writer);
            }
        }

        public List<HistoryData> GetHistoryData( string longCode, PeriodType period, SplitType split )
        {
            return GetHistoryData(longCode, period, split, null, null);
        }

        /// <summary>
        /// Keeps the host's bars whose time lies between the two bounds, both included. A null
        /// bound leaves that side open.
        /// </summary>
        public List<HistoryData> GetHistoryData( string longCode, PeriodType period, SplitType split, ValueType beginTime, ValueType endTime )
        {
            // Comparer.Default compares the boxed values, so data.time and both bounds must be
            // comparable with each other, or Compare throws; for example, bounds 10 and 20 keep
            // times 10 through 20.
            return _IApplication->GetHistoryData(longCode, period, split).FindAll(data =>
                (beginTime == null || System.Collections.Comparer.Default.Compare(data.time, beginTime) >= 0) &&
                (endTime == null || System.Collections.Comparer.Default.Compare(data.time, endTime) <= 0));
        }

        public void WriteLog( string line )
        {
            _IApplication->WriteLog(line);
        }
	}
}
