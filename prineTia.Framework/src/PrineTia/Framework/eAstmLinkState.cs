/*
 * Holds the states of the ASTM link: idle, sending or receiving a session, and ENQ contention,
 * busy receiver or interrupt handling.
 */
namespace prineTia.Framework
{
    /// <summary>
    /// Members have no explicit values, so they count from 0 in order. None is 0, the default of an
    /// unset field, and inserting a member renumbers all later ones.
    /// </summary>
    public enum eAstmLinkState
    {
        /* Neither Nomad or Instrument sides are active
         */
        None,

        /* The instrument is not sending anything
         */
        Idle,

        /* The Nomad is sending an ENQ byte.  We wait for an ACK from the instrument
         */
        EnqOut,

        /* The Nomad is sending an Astm1381Session.  We are waiting for an ACK after the final Frame
         */
        SessionOut,

        /* The Nomad has received an Astm1381Session from the instrument
         */
        SessionIn,

        /* The Nomad and the instrument are both sending an ENQ byte.
         * When in this state ignore the instrument's ENQ and continue waiting 
         * for an ACK to our ENQ request
         */
        EnqContention,

        /* If we transmit an ENQ and we receive an ENQ instead of an ACK then 
         * assume the instrument is busy or something and give up trying to connect
         */
        ReceiverBusy,

        /* The Nomad is waiting for a REQUEST RESULT query from the instrument
         */
        Interrupt,

        // The names each translator gives the link when its connection opens (Idle: the only state
        // in which xAstm1381Impl takes an ENQ or sends) or fails (None).
        // 003 Excell22
        qLsOpen = Idle,
        qLsClosed = None,
        // 007 Obvelio
        ASTM_LINK_CONNECTED = Idle,
        ASTM_LINK_IDLE = Idle,
        // 010 BioRadD10 (and 013 Pentra60, 037 SysmexXP)
        CONNECTED = Idle,
        DISCONNECTED = None,
        // 015 DSX
        SENDER_ASTM_ENABLED = Idle,
        SENDER_ASTM_DISABLED = None,
        // 019 Architect
        eConnected = Idle,
        eDisconnected = None,
        // 023 GenericASTM
        LinkEstablished = Idle,
        // 030 Liasys330
        AstmLinkState_Connected = Idle,
        AstmLinkState_Disconnected = None,
        // 037 SysmexXP
        UNINITALIZED = None,
        // 040 DCAVantage
        Closed = None,
        // 043 AsIsASTM
        ALS_LINKING = Idle,
        ALS_DISCONNECTED = None,
        // Every "link open/idle" name means Idle, every "link down" name None (the state before the
        // resource is open, in which xAstm1381Impl takes no ENQ).
        // 044 Abaxis
        LINK_IDLE = Idle,
        LINK_DISCONNECTED = None,
        // 045 Pentra400
        T1_IDLE = Idle,
        NO_CONNECTION = None,
        // 047 Panther
        waitingselection = Idle,
        disconnecting = None,
        // 048 Vitros250, 080 Pictus400
        // 052 Act2Diff
        eIdle = Idle,
        // 053 Pictus
        ALS_AWAITING_INST = Idle,
        ALS_RESET = None,
        // 058 Liaison
        Defucnct = None,
        // 060 Liasys450
        Receiving = Idle,
        // 071 AccessII
        IDLE = Idle,
        RESET_CONNECTION = None,
        // 080 Pictus400
        NOT_CONNECTED = None,
        // 084 SysmexXS
        READY_IDLE = Idle,
        LINK_DOWN = None,
    }
}
