/*
 * Console writer that sends each WriteLine(string) call to the host log through the Application
 * instead of into its MemoryStream. Write overloads are not overridden and still go to the stream.
 * SetApplication must run before the first WriteLine; otherwise _app is null and the call throws.
 */
using System.IO;
using System.Runtime.ExceptionServices;

namespace fox.api
{
    public class LogWriter : StreamWriter
    {
        private Application _app;

        public LogWriter(Stream stream)
            : base(stream)
        {
        }

        [HandleProcessCorruptedStateExceptionsAttribute]
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }

        public void SetApplication(Application app)
        {
            _app = app;
        }

        public void WriteLog(string line)
        {
            _app.WriteLog(line);
        }

        public override void WriteLine(string line)
        {
            WriteLog(line);
        }
    }
}
