/*
 * Runs an action on a Windows Forms control, marshalling it onto the control's UI thread when
 * needed and ignoring null controls.
 */
using System;
using System.Windows.Forms;

namespace xUpdate.Framework
{
    public static class Extensions
    {
        public static void InvokeIfRequired<T>(this T c, Action<T> act) where T : Control
        {
            if (c == null)
                return;

            if (c.InvokeRequired)
                c.Invoke(new Action(() => act(c)));
            else
                act(c);
        }
    }
}
