/*
 * Supplies named TraceSource objects for diagnostic logging, plus extension methods that write
 * lines tagged with a timestamp and the caller's file and line. One AppTraceSources instance is
 * built lazily through a nested holder class. Its constructor creates the per-user log folder,
 * fixes one timestamped log file path for the run and picks the switch level. GetTraceSource
 * attaches a file listener and caches the source only when IsDebugFileExist is true. Since that
 * method returns false, each call yields a fresh source with no file listener. The extensions
 * mostly forward to TraceSource, while WriteLine adds the prefix and flushes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;


namespace garvafen.Model
{
    public class AppTraceSources : DefaultTraceListener
    {
        /// <summary>
        /// Runs once, when Nested.instance is initialised. The stamp has one-second resolution, so
        /// two runs started in the same second share one file name, and FileMode.Append in
        /// GetTraceSource then adds to that file rather than replacing it.
        /// </summary>
        private AppTraceSources()
        {
            dic = new ConcurrentDictionary<string, TraceSource>();
            // LogName name should be different for each run.
            string dirpath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The path is joined by string concatenation, giving
            // <LocalApplicationData>\BeamOp\logs. CreateDirectory runs only when that folder is
            // missing.
            string logpath = dirpath + @"\BeamOp\logs";
            if (!Directory.Exists(logpath))
            {
                Directory.CreateDirectory(logpath);
            }
            string dateStr = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
            // LogName is static, so GetLogFileName returns null until Instance has been touched
            // for the first time.
            LogName = logpath + @"\ClientLog-" + dateStr + ".log";


            // Init : Log writing level
            if (IsDebugFileExist())
            {
                // logLevel is static and is copied onto each source's switch in GetTraceSource.
                logLevel = SourceLevels.All;
            }
            else
            {
                logLevel = SourceLevels.Off;
            }
        }

        public TraceSource Source(string name) { return GetTraceSource(name); }

        public TraceSource AppSource { get { return GetTraceSource("GarvaFen"); } }

        /// <summary>
        /// Returns false unconditionally. As a result the constructor leaves logLevel at Off, and
        /// GetTraceSource never attaches the file listener.
        /// </summary>
        public static bool IsDebugFileExist()
        {
            return false;
        }
        /// <summary>
        /// Looks in the running executable's folder for a file named exactly astros.multi. Only the
        /// file's presence matters, not its content. The two methods below follow the same pattern
        /// with other marker names.
        /// </summary>
        public static bool IsMultiInstanceFileExist()
        {
            string execpath = Process.GetCurrentProcess().MainModule.FileName;
            string execdir = Path.GetDirectoryName(execpath);
            var dirInfo = new DirectoryInfo(execdir);
            FileInfo[] debugfiles =
                dirInfo.GetFiles("astros.multi");
            if (debugfiles.Length < 1)
                return false;
            else
                return true;
        }
        public static bool IsOtaTestFileExist()
        {
            string execpath = Process.GetCurrentProcess().MainModule.FileName;
            string execdir = Path.GetDirectoryName(execpath);
            var dirInfo = new DirectoryInfo(execdir);
            FileInfo[] debugfiles =
                dirInfo.GetFiles("astros.otatest");
            if (debugfiles.Length < 1)
                return false;
            else
                return true;
        }

        public static bool IsOtaTestLocalFileExist()
        {
            string execpath = Process.GetCurrentProcess().MainModule.FileName;
            string execdir = Path.GetDirectoryName(execpath);
            var dirInfo = new DirectoryInfo(execdir);
            FileInfo[] debugfiles =
                dirInfo.GetFiles("astros.otatestlocal");
            if (debugfiles.Length < 1)
                return false;
            else
                return true;
        }

        public TraceSource GetTraceSource(string name)
        {
            // A source is found here only if it was cached, which happens only on the debug path
            // below.
            if (dic.TryGetValue(name, out TraceSource src)) return src;

            // On the non-debug path this new source is returned uncached on every call. It keeps
            // only its default listener, and its switch stays at the default level.
            src = new TraceSource(name);
            if (IsDebugFileExist())
            {
                // FileShare.ReadWrite lets each named source open its own stream on the same
                // LogName file.
                FileStream fs = new FileStream(LogName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                TextWriterTraceListener twtl = new TextWriterTraceListener(fs, name: "TextListener");
                src.Listeners.Add(twtl);
                src.Switch.Level = logLevel;

                // If two threads race, TryAdd keeps the first source. The losing source is still
                // returned to its caller but is not cached.
                dic.TryAdd(name, src);
            }
            return src;
        }

        public static string GetLogFileName()
        {
            return LogName;
        }

        public TraceSource this[string name] { get { return GetTraceSource(name); } }

        private static SourceLevels logLevel = SourceLevels.Off;
        private ConcurrentDictionary<string, TraceSource> dic = null;
        private static string LogName;

        public static AppTraceSources Instance { get { return Nested.instance; } }

        private static class Nested
        {
            /// <summary>
            /// The explicit static constructor delays creation of instance until Instance is first
            /// read, and CLR type initialisation guarantees it runs once.
            /// </summary>
            static Nested() { }

            internal static readonly AppTraceSources instance = new AppTraceSources();
        }
    }

    public static class AppTraceSourceExtension
    {
        /// <summary>
        /// Matches each {...} placeholder non-greedily, so "{0}{1}" counts as two matches.
        /// </summary>
        private static Regex curlyBracketRegex = new Regex(@"\{(.+?)\}");

        // Pads missing arguments with empty strings so that unmatched placeholders still format.
        private static string OptionalFormat(string formatString, params object[] args)
        {
            // Example: "a {0} b {1}" with one argument gives placeholderCount 2 and missingCount
            // 1, so the arguments become [x, ""] and the result is "a x b ". Matches are counted,
            // not distinct indexes, so "{0} {0}" also pads one extra argument, which string.Format
            // ignores.
            int placeholderCount = curlyBracketRegex.Matches(formatString).Count;
            int missingCount = placeholderCount - args.Length;
            if (missingCount > 0)
            {
                args = args.Concat(Enumerable.Range(0, missingCount).Select(_ => (object)string.Empty)).ToArray();
            }
            return string.Format(formatString, args);
        }

        public static void TraceWarning(this TraceSource traceSource, string message)
        {
            traceSource.TraceEvent(TraceEventType.Warning, 0, message);
        }

        public static void TraceWarning(this TraceSource traceSource, string format, params object[] args)
        {
            traceSource.TraceEvent(TraceEventType.Warning, 0, format, args);
        }

        public static void TraceError(this TraceSource traceSource, string message)
        {
            traceSource.TraceEvent(TraceEventType.Error, 0, message);
        }

        public static void TraceError(this TraceSource traceSource, string format, params object[] args)
        {
            traceSource.TraceEvent(TraceEventType.Error, 0, format, args);
        }

        public static void TraceInformation(this TraceSource traceSource, string format, params object[] args)
        {
            traceSource.TraceInformation(format, args);
        }

        public static void TraceInformation(this TraceSource traceSource, string message)
        {
            traceSource.TraceInformation(message);
        }

        public static void WriteLine(this TraceSource traceSource, string message)
        {
            // Frame 1 is the method that called WriteLine. Passing true asks for file and line
            // information, which is available only when symbols can be found.
            StackTrace stackTrace = new StackTrace(true);
            StackFrame frame = stackTrace.GetFrame(1);
            string timeStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            if (frame != null)
            {
                // Unlike the format overload below, a null file name is not checked here.
                // Path.GetFileName(null) returns null, so the tag then reads ":0".
                string line = "[" + timeStr + "] [" + Path.GetFileName(frame.GetFileName()) + ":" + frame.GetFileLineNumber() + "]" + message;
                traceSource.TraceInformation(line);
            }
            else
            {
                string line = "[" + timeStr + "] " + message;
                traceSource.TraceInformation(line);
            }
            // Flushing after every line makes it reach the listeners at once instead of staying
            // buffered.
            traceSource.Flush();
        }

        public static void WriteWrapperLine(this TraceSource traceSource, string message)
        {
            traceSource.TraceInformation(message);
            traceSource.Flush();
        }

        public static void WriteLine(this TraceSource traceSource, string format, params object[] args)
        {
            StackTrace stackTrace = new StackTrace(true);
            StackFrame frame = stackTrace.GetFrame(1);
            string timeStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            if (frame != null && frame.GetFileName() != null)
            {
                string line = "[" + timeStr + "] [" + Path.GetFileName(frame.GetFileName()) + ":" + frame.GetFileLineNumber() + "]" + format;
                // The prefix is joined before formatting, so placeholders are counted and filled
                // over the whole line, including the timestamp and file tag.
                traceSource.TraceInformation(OptionalFormat(line, args));
            }
            else
            {
                string line = "[" + timeStr + "] " + format;
                traceSource.TraceInformation(OptionalFormat(line, args));
            }
            traceSource.Flush();
        }

        public static void TraceData(this TraceSource traceSource, TraceEventType eventType, int id, params object[] data)
        {
            traceSource.TraceData(eventType, id, data);
        }

        public static void TraceData(this TraceSource traceSource, TraceEventType eventType, int id, object data)
        {
            traceSource.TraceData(eventType, id, data);
        }

        public static void TraceEvent(this TraceSource traceSource, TraceEventType eventType, int id)
        {
            traceSource.TraceEvent(eventType, id);
        }

        public static void TraceEvent(this TraceSource traceSource, TraceEventType eventType, int id, string message)
        {
            traceSource.TraceEvent(eventType, id, message);
        }

        public static void TraceEvent(this TraceSource traceSource, TraceEventType eventType, int id, string format, params object[] args)
        {
            traceSource.TraceEvent(eventType, id, format, args);
        }

        public static void TraceTransfer(this TraceSource traceSource, int id, string message, Guid relatedActivityId)
        {
            traceSource.TraceTransfer(id, message, relatedActivityId);
        }
    }
}
