/*
 * Defines ordered log levels and a logger contract that offers a plain and a format-string method
 * per level, plus binary dumps and a settable string callback. A separate read-only interface
 * supplies a log directory, a caller name and a level cap.
 */
using System;

namespace prineTia.Framework
{
    /// <summary>
    /// Values follow declaration order, so None is 0, Debug4 is 9, and Max and MaxBinary sit above
    /// every named level; comparisons like level &lt;= LogLevel rely on this order.
    /// </summary>
    public enum LL
    {
        None,

        Mandatory,
        Error,
        Warning,
        Info,

        Debug,
        Debug1,
        Debug2,
        Debug3,
        Debug4,

        Max,
        MaxBinary
    }

    public interface ILogger
    {
        LL LogLevel { get; }

        void Mandatory(string msg_);
        void Info(string msg_);
        void Error(string msg_);
        void Warning(string msg_);
        void Debug(string msg_);
        void Debug1(string msg_);
        void Debug2(string msg_);
        void Debug3(string msg_);
        void Debug4(string msg_);

        void Mandatory(string format_, params object[] args_);
        void Info(string format_, params object[] args_);
        void Error(string format_, params object[] args_);
        void Warning(string format_, params object[] args_);
        void Debug(string format_, params object[] args_);
        void Debug1(string format_, params object[] args_);
        void Debug2(string format_, params object[] args_);
        void Debug3(string format_, params object[] args_);
        void Debug4(string format_, params object[] args_);

        /// <summary>
        /// BinaryDumpAt takes the level explicitly, while BinaryDump has no level parameter; the
        /// length_ overloads add a byte count beside the array.
        /// </summary>
        void BinaryDumpAt(LL level_, string message_, byte[] data_);
        void BinaryDumpAt(LL level_, string message_, byte[] data_, int length_);
        void BinaryDump(string message_, byte[] data_);
        void BinaryDump(string message_, byte[] data_, int length_);

        Action<string> MessageLogged { get; set; }
    }

    /// <summary>
    /// Only getters are declared, so a consumer can read the directory, name and MaxLogLevel but
    /// not change them through this interface.
    /// </summary>
    public interface IProvideLoggerContext
    {
        string LogDirectory { get; }
        string CallerName { get; }
        LL MaxLogLevel { get; }
    }
}
