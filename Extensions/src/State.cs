/*
 * The states the extract (011) and download (063) libraries report, and the progress bar (014)
 * and the V10 update window (066) act on. Each part names them its own way: a name equals the
 * member with the same meaning, so each reported state reaches the bar and the log.
 */
namespace AsyncTypes {
  public enum State {
    // 014 ExtensionsProgressBar.Inc: bar to zero, bar to the share done, bar full.
    Beg,
    Run,
    End,
    // 066 V10Update.IncProgress: new bar, bar moves, bar full, red log line.
    downloading = Beg,
    extracting = Run,
    completed = End,
    error,
    // 011 ExtractFile: start, one entry extracted, all extracted.
    Progress = Beg,
    Pending = Run,
    Finish = End,
    // 063 FileDownloader: bytes received, file saved, no file, stopped.
    Working = Run,
    Complete = End,
    Failed = error,
    Cancelled = error,
  }
}
