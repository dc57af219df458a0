using System;
using System.IO;

namespace AuraVSCommunications
{
    /// <summary>
    /// Appends lines to a text file; safe to call from several threads.
    /// </summary>
    public class SimpleLog
    {
        private static readonly object fileLock = new object();
        private readonly string path;

        public SimpleLog(string path)
        {
            this.path = path;
        }

        public void WriteDebugLine(string line)
        {
            lock (fileLock)
            {
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
    }
}
