using Telreria;
using System;
using System.IO;
using System.Text;

namespace ZenleZo.Windows.Setup
{
    /// <summary>
    /// A TextWriter that forwards finished lines to a RunLog. The installer uses this so its
    /// plain Console output shows up in the UI log without the installer knowing about it.
    /// </summary>
    public class LogTextWriter : TextWriter
    {
        private readonly RunLog log;
        private readonly BasicLogger.LogLevels level;
        private readonly StringBuilder pending;

        public LogTextWriter(RunLog log, BasicLogger.LogLevels level = BasicLogger.LogLevels.Info)
        {
            this.log = log;
            this.level = level;
            this.pending = new StringBuilder();
        }

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            // A newline ends a line and sends it to the log. Carriage returns are dropped, so
            // "\r\n" gives a single entry.
            if (value == '\n')
            {
                Flush();
                return;
            }
            if (value == '\r') return;
            pending.Append(value);
        }

        public override void Write(string? value)
        {
            if (value is null) return;
            foreach (var c in value)
                Write(c);
        }

        public override void WriteLine(string? value)
        {
            Write(value);
            Flush();
        }

        public override void Flush()
        {
            // Blank lines are never logged, because an empty buffer is skipped.
            if (pending.Length == 0) return;
            var text = pending.ToString();
            pending.Clear();
            log.Add(text, level);
        }
    }
}
