using System.IO.Compression;

namespace QuameDor.Actions
{
    /// <summary>
    /// One command whose output is captured into the named file.
    /// </summary>
    public struct CommandToLog
    {
        public string Filename;
        public string CommandLine;
    }


    // Log collection used to collect log files and commands and zip them.
    public struct LogCollection
    {
        /// <summary>
        /// Commands to run, plus the writer that receives collected output.
        /// </summary>
        public System.Collections.Generic.List<CommandToLog> Commands;
        public StreamWriter OutputStream;
    }
}
