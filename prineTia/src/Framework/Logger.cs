/*
 * Gives each caller a Logger bound to one IProvideLoggerContext. Every message, formatted entry
 * and binary dump is forwarded, together with its LL severity and that context, to static
 * LoggerInternal routines. Size limits, age limits and the logged-message callback are set on
 * LoggerInternal rather than on a Logger, so setting them through any instance changes them for
 * all. LoggerOptions is a static, process-wide option set.
 */
using System;
using System.Diagnostics;
using System.IO;


namespace prineTia.Framework
{
  /// <summary>
  /// Groups an open writer with the base path of its file and an ordinal number.
  /// </summary>
  internal class LogWriterContext
  {
    public StreamWriter Writer;
    public string FilePathBase;
    public int Ordinal;
  }
}


namespace prineTia.Framework
{
  public class LoggerOptions
  {
    public string FixedLogFile { get; set; }
    public bool CleanFixedLog { get; set; }
  }


  public class Logger : ILogger
  {
    /// <summary>
    /// Static, so every Logger in the process shares one option set.
    /// </summary>
    public static LoggerOptions Options { get; set; } = new LoggerOptions();


    private IProvideLoggerContext m_loggerCtx;


    /// <summary>
    /// Forwards to LoggerInternal.instance, so setting it through any Logger changes it for all.
    /// </summary>
    public Action<string> MessageLogged
    {
      get { return LoggerInternal.instance.MessageLogged; }
      set { LoggerInternal.instance.MessageLogged = value; }
    }


    public Logger( IProvideLoggerContext lc_ )
    {
      m_loggerCtx = lc_;
    }

    
    public Logger( IProvideLoggerContext lc_, Action<string> logged_ )
    {
      m_loggerCtx = lc_;
      // The callback goes to LoggerInternal.instance, not to this object's MessageLogged. It is
      // reached through the type, so each Logger built with this constructor replaces the callback
      // set by the previous one.
      LoggerInternal.instance.MessageLogged = logged_;
    }


    /// <summary>
    /// Read from the context on every access, so a change made in the context shows here at once.
    /// </summary>
    public LL LogLevel { get { return m_loggerCtx.MaxLogLevel; } }


    /// <summary>
    /// Although this is an instance method, it calls a static LoggerInternal method, so the limit
    /// applies to every logger.
    /// </summary>
    public void SetMaxLogSize( long value_ )
    {
      LoggerInternal.SetMaxLogSize( value_ );
    }


    public void SetMaxLogAge( int value_ )
    {
      LoggerInternal.SetMaxLogAge( value_ );
    }


    public void Mandatory( string msg_ )
    {
      LoggerInternal.WriteEntry( LL.Mandatory, m_loggerCtx, msg_ );
    }

    public void Info( string msg_ )
    {
      LoggerInternal.WriteEntry( LL.Info, m_loggerCtx, msg_ );
    }

    public void Error( string msg_ )
    {
      LoggerInternal.WriteEntry( LL.Error, m_loggerCtx, msg_ );
    }

    public void Warning( string msg_ )
    {
      LoggerInternal.WriteEntry( LL.Warning, m_loggerCtx, msg_ );
    }

    public void Debug( string msg_ )
    {
      LoggerInternal.WriteEntry( LL.Debug, m_loggerCtx, msg_ );
    }

    public void Debug1( string msg_ )
    {
      LoggerInternal.WriteEntry( LL.Debug1, m_loggerCtx, msg_ );
    }

    public void Debug2( string msg_ )
    {
      LoggerInternal.WriteEntry( LL.Debug2, m_loggerCtx, msg_ );
    }

    public void Debug3( string msg_ )
    {
      LoggerInternal.WriteEntry( LL.Debug3, m_loggerCtx, msg_ );
    }

    public void Debug4( string msg_ )
    {
      LoggerInternal.WriteEntry( LL.Debug4, m_loggerCtx, msg_ );
    }

    /// <summary>
    /// A call with a format string and arguments lands here. A call with one string argument
    /// resolves to the plain-message overload instead.
    /// </summary>
    public void Mandatory( string format_, params object[] args_ )
    {
      LoggerInternal.WriteEntry( LL.Mandatory, m_loggerCtx, format_, args_ );
    }

    public void Info( string format_, params object[] args_ )
    {
      LoggerInternal.WriteEntry( LL.Info, m_loggerCtx, format_, args_ );
    }

    public void Error( string format_, params object[] args_ )
    {
      LoggerInternal.WriteEntry( LL.Error, m_loggerCtx, format_, args_ );
    }

    public void Warning( string format_, params object[] args_ )
    {
      LoggerInternal.WriteEntry( LL.Warning, m_loggerCtx, format_, args_ );
    }

    public void Debug( string format_, params object[] args_ )
    {
      LoggerInternal.WriteEntry( LL.Debug, m_loggerCtx, format_, args_ );
    }

    public void Debug1( string format_, params object[] args_ )
    {
      LoggerInternal.WriteEntry( LL.Debug1, m_loggerCtx, format_, args_ );
    }

    public void Debug2( string format_, params object[] args_ )
    {
      LoggerInternal.WriteEntry( LL.Debug2, m_loggerCtx, format_, args_ );
    }

    public void Debug3( string format_, params object[] args_ )
    {
      LoggerInternal.WriteEntry( LL.Debug3, m_loggerCtx, format_, args_ );
    }

    public void Debug4( string format_, params object[] args_ )
    {
      LoggerInternal.WriteEntry( LL.Debug4, m_loggerCtx, format_, args_ );
    }

    public void BinaryDumpAt( LL level_, string message_, byte[] data_ )
    {
      // The length is taken from the array before forwarding, so a null array throws here rather
      // than inside LoggerInternal.
      LoggerInternal.BinaryDump( level_, m_loggerCtx, message_, data_, data_.Length );
    }

    /// <summary>
    /// length_ allows dumping only the start of a buffer. For example, a 1024-byte receive buffer
    /// holding 200 read bytes is dumped with length_ = 200.
    /// </summary>
    public void BinaryDumpAt( LL level_, string message_, byte[] data_, int length_ )
    {
      LoggerInternal.BinaryDump( level_, m_loggerCtx, message_, data_, length_ );
    }

    public void BinaryDump( string message_, byte[] data_ )
    {
      // Without an explicit level, dumps are written at LL.MaxBinary.
      LoggerInternal.BinaryDump( LL.MaxBinary, m_loggerCtx, message_, data_, data_.Length );
    }

    public void BinaryDump( string message_, byte[] data_, int length_ )
    {
      LoggerInternal.BinaryDump( LL.MaxBinary, m_loggerCtx, message_, data_, length_ );
    }
  }
}
