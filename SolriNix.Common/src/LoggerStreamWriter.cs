/*
 * Gathers written text in the StringWriter buffer and sends each completed line to the logger as
 * one entry at a fixed level.
 */
using System.IO;
using NLog;

namespace SolriNix.Common
{
    public class LoggerStreamWriter : StringWriter
    {
        private readonly Logger logger;
        private readonly LogLevel logLevel;

        public LoggerStreamWriter(Logger logger, LogLevel logLevel)
        {
            this.logger = logger;
            this.logLevel = logLevel;
        }

        public override void WriteLine()
        {
            var strBuilder = this.GetStringBuilder();
            // Passing the ToString method group lets the logger build the string only when the
            // level is enabled; the buffer is cleared afterwards so the next entry starts empty.
            this.logger.Log(this.logLevel, strBuilder.ToString);
            strBuilder.Clear();
        }

        public override void WriteLine(string value)
        {
            this.Write(value);
            this.WriteLine();
        }
    }
}
