/*
 * Message payloads sent through the MvvmLight messenger: LogViewMessage carries an image's log
 * text, and DiffViewMessage carries the original and optimized file paths for comparison.
 */
namespace CalmeTec.ViewModel
{
    public class LogViewMessage
    {
        public LogViewMessage(string log)
        {
            this.Log = log;
        }

        public string Log { get; set; }
    }

    public class DiffViewMessage
    {
        public DiffViewMessage(string originalPath, string optimizedPath)
        {
            OriginalPath = originalPath;
            OptimizedPath = optimizedPath;
        }

        public string OriginalPath { get; set; }
        public string OptimizedPath { get; set; }
    }
}
