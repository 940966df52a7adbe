/*
 * Lets the ASTM 1381 link layer get a logger and module name, report each message as sent,
 * received or failed, and write to the device.
 */
using System;

namespace prineTia.Framework
{
    public interface IAstm1381Callback
    {
        ILogger              ProvideLogger     ();
        String               ProvideModuleName ();
        void                 OnAstmMessageSent (xAstmStorage storage);
        void                 OnAstmMessageReceived(xAstmStorage storage);
        void                 OnAstmMessageFail(xAstmStorage storage);
        void                 SendToDevice      (eAstmControlChar val);
        /// <summary>
        /// The other overload writes one control byte; this one writes a whole framed packet tagged
        /// with its frame Guid.
        /// </summary>
        void                 SendToDevice      (Guid frameUid, PacketBuffer pb);
    }
}
