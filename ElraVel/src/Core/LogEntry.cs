/*
 * One log line attributed to a host, with an optional exception text.
 */
using System;

namespace ElraVel.Core
{
    public class LogEntry
    {
        public int Id { get; set; }
        public string Hostname { get; set; } = string.Empty;
        public string Level { get; set; } = string.Empty; // HELP, ERROR, INFO
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Has no initializer, unlike the other strings, so it stays null when there is no
        /// exception.
        /// </summary>
        public string Exception { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
