/*
 * Holds one in-memory log record and derives display strings from it: an HH:mm:ss time, plus text
 * and row-background colors chosen by level, where ERROR and WARN have their own values and any
 * other level falls back to the neutral ones.
 */
using System;

namespace Nortadex.AddIn.Vsto.Services
{
    public class LogEntry
    {
        public DateTime Timestamp { get; set; }
        public string Level { get; set; }
        public string Message { get; set; }

        public string FormattedTime => Timestamp.ToString("HH:mm:ss");

        public string LevelLabel => Level;
        public string LevelColor => Level switch
        {
            "ERROR" => "#E74C3C",
            "WARN"  => "#E67E22",
            _       => "#6B7280",
        };

        public string RowBackground => Level switch
        {
            "ERROR" => "#FDF2F2",
            "WARN"  => "#FEFAEF",
            _       => "Transparent",
        };
    }
}
