/*
 * One log line with severity and text, stamped with the local time it was created; TimeText keeps
 * only hours, minutes and seconds.
 */
using Telreria;
using System;

namespace ZenleZo.Windows.Setup
{
    public class LogEntry
    {
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public BasicLogger.LogLevels Severity { get; set; }
        public string Text { get; set; } = "";

        public string TimeText => Timestamp.ToString("HH:mm:ss");

        public override string ToString()
        {
            return $"{Timestamp:yyyy-MM-dd HH:mm:ss}  {Text}";
        }
    }
}
