/*
 * Holds one queued download: remote folder, file name and local destination folder, each starting
 * as an empty string.
 */
using System;

namespace xUpdate.Framework
{   
  public class xUpdateDownload
  {
    public String ftpPath { get; set; }
    public String fileName { get; set; }
    public String dstPath { get; set; }
    // Where 066 V10Update extracts the downloaded file.
    public String UnzipPath { get; set; }

    public xUpdateDownload() { ftpPath = String.Empty; fileName = String.Empty; dstPath = String.Empty; }
  }
}
