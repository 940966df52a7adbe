/*
 * Callback contract that supplies a resource Guid and receives completed message buffers and
 * send-completion notices.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.Envoy500
{
    public interface IEnvoyCallBack
    {
        Guid ProvideResourceUid();
        void OnCompleteMessage(PacketBuffer pb_);
        void OnCompleteMessageSent();
    }
}
