/*
 * Extension methods for a WinForms ProgressBar: Reset sets a 0-to-max range and shows the bar,
 * then the Inc and Set overloads move Value within that range.
 */
using System.Windows.Forms;
using AsyncTypes;

namespace Extensions {
  public static class ExtensionsProgressBar {
    public static void Reset(this ProgressBar pb_, int max_) {
      pb_.Value = 0;
      pb_.Visible = true;
      pb_.Minimum = 0;
      pb_.Maximum = max_;
    }

    public static void Inc(this ProgressBar pb_, State state, string msg, long totalFiles, long filesExtracted) {
      // Percent of files done, truncated toward zero, with 0 when totalFiles is 0 so there is no
      // division by zero; for example, 3 of 8 files gives 37.
      var progress = totalFiles == 0 ? 0 : (int)(filesExtracted / (float)totalFiles * 100);

      switch (state) {
        case State.Beg:
          pb_.Value = 0;
          break;

        case State.Run:
          // Progress is a percent, so it lines up with the bar only when Maximum is 100; at or
          // above Maximum the bar is left for End to fill.
          if (progress < pb_.Maximum) {
            pb_.Value = progress;
            pb_.Refresh();
          }
          break;

        case State.End:
          pb_.Value = pb_.Maximum;
          break;
      }
    }

    public static void Inc(this ProgressBar pb_) {
      if (pb_.Value < pb_.Maximum) {
        pb_.Value++;
        pb_.Refresh();
      }
    }

    public static void Set(this ProgressBar pb_, int value_) {
      // Out-of-range values are dropped silently rather than set.
      if (value_ >= pb_.Minimum && value_ <= pb_.Maximum) {
        pb_.Value = value_;
        pb_.Refresh();
      }
    }
  }
}
