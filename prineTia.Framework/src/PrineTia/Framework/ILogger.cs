/*
 * Gives one logging contract: leveled text messages, hex-style binary dumps and an optional hook
 * fired per logged line.
 */
using System;

namespace prineTia.Framework
{
    public interface ILogger
    {
        /// <summary>
        /// LogLevel is read-only here, so callers can check it before building costly messages.
        /// </summary>
        LL LogLevel { get; }

        void Mandatory(String msg_);
        void Info(String msg_);
        void Error(String msg_);
        void Warning(String msg_);
        void Debug(String msg_);
        void Debug1(String msg_);
        void Debug2(String msg_);
        void Debug3(String msg_);
        void Debug4(String msg_);
        /// <summary>
        /// Each level also has a plain-string overload. C# binds Info("a{b}") with no arguments to
        /// that overload, because it applies without expanding params.
        /// </summary>
        void Mandatory(String format_, params object[] args_);
        void Info(String format_, params object[] args_);
        void Error(String format_, params object[] args_);
        void Warning(String format_, params object[] args_);
        void Debug(String format_, params object[] args_);
        void Debug1(String format_, params object[] args_);
        void Debug2(String format_, params object[] args_);
        void Debug3(String format_, params object[] args_);
        void Debug4(String format_, params object[] args_);
        /// <summary>
        /// The level is passed explicitly here; BinaryDump below takes none. The length_ overloads
        /// take a count of bytes to dump instead of the whole array.
        /// </summary>
        void BinaryDumpAt(LL level_, String message_, Byte[] data_);
        void BinaryDumpAt(LL level_, String message_, Byte[] data_, Int32 length_);
        void BinaryDump(String message_, Byte[] data_);
        void BinaryDump(String message_, Byte[] data_, Int32 length_);
        /// <summary>
        /// This is a settable delegate, not an event, so assigning it replaces any earlier handler.
        /// </summary>
        Action<String> MessageLogged { get; set; }
    }
}
