/*
 * Lists the line protocol states: control characters, acknowledgement outcomes, receiving, and
 * sending phases.
 */
namespace prineTia.Translator.Vidas30
{
    public enum eVidasLineState
    {
        None = 0, Idle = 1,
        Stx = 2, Rs = 3, Gs = 4, Etx = 5, Eot = 6, EnqAck = 7, EnqNak = 8, CksmAck = 9, CksmNak = 10,
        Receiving = 11,
        Send = 12, SendFinish = 13, Sending = 14, SendAck = 15, SendNak = 16
    }
}
