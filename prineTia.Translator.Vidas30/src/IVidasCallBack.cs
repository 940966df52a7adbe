using System;
using prineTia.Framework;

namespace prineTia.Translator.Vidas30
{
    /// <summary>
    /// Interface for relaying state of Protocol to the xwm.
    /// CallBacks are - CompleteMessageSent, CompleteMessageReceived(PacketBuffer), OnMessageFailed(string)
    /// </summary>
    public interface IVidasCallBack
    {
        /// <summary>
        /// Obtain resource Uid for logging use.
        /// on xwm-side, simply return Resource.ResourceUid
        /// </summary>
        /// <returns>resource Uid to log the message with.</returns>
        Guid ProvideResourceUid();

        /// <summary>
        /// Reports that a whole message was sent.
        /// </summary>
        void OnCompleteMessageSent();
        void OnMessageFailed(string reason_);
        /// <summary>
        /// Delivers the buffer of a fully received message.
        /// </summary>
        void OnCompleteMessageReceived(PacketBuffer pb_);
    }
}
