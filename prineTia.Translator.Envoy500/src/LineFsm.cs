/*
 * Defines the envoy line states and the timer keys; EnvoyTimerBox.Init creates one timer for each
 * key except None.
 */
using prineTia.Framework;

namespace prineTia.Translator.Envoy500
{
    public enum eEnvoyLineState
    {
        None,
        Idle,
        StxOutr,
        StxOutd,
        AckIn,
        Cksum,
        Send,
        Receive,
        DwnLoadNak
    }

    public enum eEnvoyTimer
    {
        None,
        ReportRequest,
        Wait4Ack,
        Wait4Report,
        Wait4Response
    }

}
