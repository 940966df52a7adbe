/*
 * Runs an action on the thread that owns a control; the forms that say `using Extensions;` (064,
 * 066) call it from their tasks. Same as xUpdate.Framework.Extensions (022).
 */
using System;
using System.Windows.Forms;

namespace Extensions {
  public static class ExtensionsControl {
    public static void InvokeIfRequired<T>(this T c_, Action<T> act_) where T : Control {
      if (c_ == null)
        return;

      if (c_.InvokeRequired)
        c_.Invoke(new Action(() => act_(c_)));
      else
        act_(c_);
    }
  }
}
