/*
 * InvokeIfRequired for the namespace Extensions that the desktop tools name (064, 066): runs the
 * action on the control's UI thread, at once when already on it; nothing for a null control.
 */
using System;
using System.Windows.Forms;

namespace Extensions {
  public static class ExtensionsControl {
    public static void InvokeIfRequired<T>(this T c, Action<T> act) where T : Control {
      if (c == null)
        return;

      if (c.InvokeRequired)
        c.Invoke(new Action(() => act(c)));
      else
        act(c);
    }
  }
}
