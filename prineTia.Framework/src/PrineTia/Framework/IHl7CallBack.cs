/*
 * Reports HL7 traffic back to the owning resource: sent, received and failed messages,
 * acknowledgment timeouts, and the end of a message.
 */
using System;

namespace prineTia.Framework
{
    public interface IHl7CallBack
    {
        Guid ProvideResourceUid();
        void OnHL7MessageSent(xHL7Storage storage);
        void OnHl7MessageReceived(xHL7Storage storage);
        void OnHl7MessageFail(xHL7Storage storage);
        void OnAckTimeout();
        /// <summary>
        /// Callers compile in these default values, so changing a default needs the callers
        /// rebuilt.
        /// </summary>
        void OnMessageComplete(bool pass_, string statusmsg_ = "Successfully sent", bool fClear = true);
    }
}
