/*
 * Holds one extraction: source folder, archive name and target folder, each starting empty.
 */
using System;

namespace xUpdate.Framework
{
  public class xUpdateExtract
  {
    public String srcPath { get; set; }
    public String fileName { get; set; }
    public String dstPath { get; set; }

    public xUpdateExtract() { srcPath = String.Empty; fileName = String.Empty; dstPath = String.Empty; }
  }
}
