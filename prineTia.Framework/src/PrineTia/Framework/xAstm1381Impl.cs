/*
 * Runs the host side of the ASTM 1381 low-level link as a state machine kept in AstmLinkState,
 * driven from three sides: HandleNewData for bytes from the device, timeout events from
 * m_TimerBox, and two worker threads created in Initialize. Outbound, QueMessageToDevice queues
 * messages, ToDeviceQueProc bids for the line with ENQ once the link is Idle, and each ACK
 * releases the next frame until EOT ends the session. Inbound, a device ENQ opens SessionIn, each
 * checked frame is ACKed or NAKed and queued to m_FramesFromDevice, and FromDeviceQueProc joins
 * frame text, parses records into an xAstmStorage tree and hands finished messages to the
 * callback. Initialize must run before anything else, since every path uses m_cb and m_log;
 * Destroy stops the threads and timers.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace prineTia.Framework
{
    public class xAstm1381Impl
    {
        /// <summary>
        /// Every transition is logged, e.g. "AstmLinkState transition: eAstmLinkState.SessionOut".
        /// The state is written from the data path, the timer handlers and ToDeviceQueProc, so the
        /// backing field is volatile to let the polling thread see each change.
        /// </summary>
        public eAstmLinkState AstmLinkState                 { get => m_AstmLinkState; set { m_AstmLinkState = value; m_log.Debug2("AstmLinkState transition: " + nameof(eAstmLinkState) + "." + m_AstmLinkState); } }  // Track what we're doing.
        private volatile eAstmLinkState m_AstmLinkState     = eAstmLinkState.None;

        public xAstm1381Impl()
        {
        }

        #region Initialization and Destruction
        /// <summary>
        /// Takes the logger from the callback before anything else because every handler and thread
        /// procedure logs through m_log. The six timer events are hooked before Init, and the two
        /// queue threads are created last, named with the module name so each link's threads can be
        /// told apart.
        /// </summary>
        public void Initialize(IAstm1381Callback cb_)
        {
            m_cb   = cb_;
            m_log  = m_cb.ProvideLogger();

            m_TimerBox.EnqOutTimeout         += Handle_EnqOutTimeout;
            m_TimerBox.ReceiverBusyTimeout   += Handle_ReceiverBusyTimeout;
            m_TimerBox.EnqContentionTimeout  += Handle_EnqContentionTimeout;
            m_TimerBox.FrameOutTimeout       += Handle_FrameOutTimeout;
            m_TimerBox.InterruptTimeout      += Handle_InterruptTimeout;
            m_TimerBox.ReceiveNextFrameTimeout += Handle_ReceiveNextFrameTimeout;
            m_TimerBox.Init();

            m_ThreadFromDevice  = ThreadProcImpl.CreateThread("AstmInFrameQue-" + m_cb.ProvideModuleName(), FromDeviceQueProc);
            m_ThreadToDevice    = ThreadProcImpl.CreateThread("AstmOutFrameQue-" + m_cb.ProvideModuleName(), ToDeviceQueProc);
        }

        /// <summary>
        /// Threads are stopped first so ToDeviceQueProc cannot bid again, and timer events are
        /// unhooked before the timer box is destroyed so no late timeout changes the state; only
        /// then does it wait for both threads to exit.
        /// </summary>
        public void Destroy()
        {
            m_ThreadFromDevice.Stop();
            m_ThreadToDevice.Stop();

            m_TimerBox.EnqOutTimeout         -= Handle_EnqOutTimeout;
            m_TimerBox.ReceiverBusyTimeout   -= Handle_ReceiverBusyTimeout;
            m_TimerBox.EnqContentionTimeout  -= Handle_EnqContentionTimeout;
            m_TimerBox.FrameOutTimeout       -= Handle_FrameOutTimeout;
            m_TimerBox.InterruptTimeout      -= Handle_InterruptTimeout;
            m_TimerBox.ReceiveNextFrameTimeout -= Handle_ReceiveNextFrameTimeout;
            m_TimerBox.Destroy();

            m_ThreadFromDevice.WaitForExit(-1);
            m_ThreadToDevice.WaitForExit(-1);
        }
        #endregion

        #region State Transition and I/O Handling
        /// <summary>
        /// Dispatches a packet from the device on the current link state; data arriving in a state
        /// not handled below, such as None, is ignored.
        /// </summary>
        public void HandleNewData(PacketBuffer pb_)
        {
            switch (AstmLinkState)
            {
                // After our ENQ: ACK grants the line and starts sending. NAK means the device is
                // busy, and the ReceiverBusy timeout later returns to Idle so ToDeviceQueProc bids
                // again. An ENQ from the device means both sides bid at once, so we wait in
                // EnqContention, where a repeated ENQ from the device is accepted and the timeout
                // returns to Idle.
                case eAstmLinkState.EnqOut:
                    m_TimerBox.StopTimer(eAstmTimer.EnqOut);
                    if (pb_.ContainsControlChar(eAstmControlChar.ACK))
                    {
                        m_FrameRetryCount = 0;
                        AstmLinkState = eAstmLinkState.SessionOut;
                        // The head of the queue is the message to send; a null there ends the
                        // session at once with EOT.
                        xAstmWireMessage awm = m_MessagesToDevice.Peek();
                        if (awm == null)
                            TerminateAstmSession();
                        else
                            AcknowledgeFrame_NotifyCallback_QueueNextFrame(awm);
                    }
                    else if (pb_.ContainsControlChar(eAstmControlChar.NAK))
                    {
                        AstmLinkState = eAstmLinkState.ReceiverBusy;
                        m_TimerBox.StartTimer(eAstmTimer.ReceiverBusy);
                    }
                    else if (pb_.ContainsControlChar(eAstmControlChar.ENQ))
                    {
                        AstmLinkState = eAstmLinkState.EnqContention;
                        m_TimerBox.StartTimer(eAstmTimer.EnqContention);
                    }
                    break;

                // Every reply to a frame stops the FrameOut timer. ACK moves on to the next frame,
                // EOT is the device asking to interrupt, and any other reply counts as a failed
                // frame.
                case eAstmLinkState.SessionOut:
                    m_TimerBox.StopTimer(eAstmTimer.FrameOut);
                    xAstmWireMessage msgOut = m_MessagesToDevice.Peek();
                    if (pb_.ContainsControlChar(eAstmControlChar.ACK))
                    {
                        m_FrameRetryCount = 0;
                        if (msgOut == null)
                            TerminateAstmSession();
                        else
                            AcknowledgeFrame_NotifyCallback_QueueNextFrame(msgOut);
                    }
                    else if (pb_.ContainsControlChar(eAstmControlChar.EOT))
                    {
                        AstmLinkState = eAstmLinkState.Interrupt;
                        m_TimerBox.StartTimer(eAstmTimer.Interrupt);
                    }
                    else if (++m_FrameRetryCount < m_MaxFrameRetryCount)
                    {
                        // With m_MaxFrameRetryCount at 6 a frame goes out at most six times:
                        // failures one to five raise the count to 1..5 and resend m_LastFrame, and
                        // the sixth raises it to 6 and falls to the give-up branch.
                        SendNextFrame(m_LastFrame);
                    }
                    else
                    {
                        // Giving up ends the session, removes the head message from the queue and
                        // reports it through OnAstmMessageFail; msgOut was peeked before the reply
                        // was examined.
                        TerminateAstmSession();
                        if (msgOut != null)
                        {
                            m_MessagesToDevice.Next();
                            m_cb.OnAstmMessageFail(msgOut.Storage);
                        }
                    }
                    break;

                // In Idle and the three waiting states an ENQ from the device is accepted:
                // whichever wait timer is running is stopped, the state becomes SessionIn before
                // the ACK goes out, and ReceiveNextFrame bounds the wait for the first frame.
                // Other data is ignored here.
                case eAstmLinkState.Idle:
                case eAstmLinkState.EnqContention:
                case eAstmLinkState.ReceiverBusy:
                case eAstmLinkState.Interrupt:
                    if (pb_.ContainsControlChar(eAstmControlChar.ENQ))
                    {
                        m_TimerBox.StopTimer(eAstmTimer.EnqContention);
                        m_TimerBox.StopTimer(eAstmTimer.ReceiverBusy);
                        m_TimerBox.StopTimer(eAstmTimer.Interrupt);
                        AstmLinkState = eAstmLinkState.SessionIn;
                        m_cb.SendToDevice(eAstmControlChar.ACK);
                        m_TimerBox.StartTimer(eAstmTimer.ReceiveNextFrame);
                    }
                    break;

                // EOT closes the inbound session. Anything else is added to m_ps and at most one
                // frame is taken out per packet; a PartialFrame result leaves the ReceiveNextFrame
                // timer running.
                case eAstmLinkState.SessionIn:
                    if (pb_.ContainsControlChar(eAstmControlChar.EOT))
                    {
                        m_TimerBox.StopTimer(eAstmTimer.ReceiveNextFrame);
                        AstmLinkState = eAstmLinkState.Idle;
                    }
                    else
                    {
                        m_ps.AppendData(pb_);
                        eAstm1381ParseResult result = m_ps.GetFrame(out xAstm1381Frame frame);
                        if (result.Has(eAstm1381ParseResult.CompleteFrame))
                        {
                            m_TimerBox.StopTimer(eAstmTimer.ReceiveNextFrame);
                            // A bad checksum is answered with NAK so the device resends the frame;
                            // a good frame is queued for FromDeviceQueProc before the ACK goes
                            // out. Either way ReceiveNextFrame is restarted to time the gap to the
                            // next frame.
                            if (result.Has(eAstm1381ParseResult.BadChecksum))
                            {
                                m_cb.SendToDevice(eAstmControlChar.NAK);
                                m_TimerBox.StartTimer(eAstmTimer.ReceiveNextFrame);
                            }
                            else
                            {
                                m_FramesFromDevice.Add(frame);
                                m_cb.SendToDevice(eAstmControlChar.ACK);
                                m_TimerBox.StartTimer(eAstmTimer.ReceiveNextFrame);
                            }
                        }
                    }
                    break;
            }
        }
        #endregion

        #region Send and Receive Methods
        /// <summary>
        /// The shorter overloads default to no frame flags and the Serial frame size.
        /// </summary>
        public void QueMessageToDevice(xAstmStorage          storage_) => QueMessageToDevice(storage_, eAstm1381FrameFlags.None, eAstm1381FrameSize.Serial);
        public void QueMessageToDevice(xAstmStorage          storage_, eAstm1381FrameFlags flags_) => QueMessageToDevice(storage_, flags_, eAstm1381FrameSize.Serial);
        public void QueMessageToDevice(xAstmStorage          storage_, eAstm1381FrameSize frameSize_) => QueMessageToDevice(storage_, eAstm1381FrameFlags.None, frameSize_);
        /// <summary>
        /// Only wraps and queues the message; sending starts later, when ToDeviceQueProc finds the
        /// link Idle, and the outcome is reported through OnAstmMessageSent or OnAstmMessageFail.
        /// </summary>
        public void QueMessageToDevice(xAstmStorage          storage_, eAstm1381FrameFlags flags_, eAstm1381FrameSize frameSize_)
        {
            xAstmWireMessage awm = new xAstmWireMessage(storage_, flags_, frameSize_);
            m_MessagesToDevice.Add(awm);
        }

        /// <summary>
        /// Bids for the line whatever the current state or queue; if the queue is empty when the
        /// device ACKs, the EnqOut branch answers with EOT.
        /// </summary>
        public void SendEnqOnly()
        {
            AstmLinkState = eAstmLinkState.EnqOut;
            m_cb.SendToDevice(eAstmControlChar.ENQ);
            m_TimerBox.StartTimer(eAstmTimer.EnqOut);
        }
        #endregion

        #region Business Logic
        /// <summary>
        /// Runs under the message's SyncRoot. The last frame is marked acknowledged and
        /// WasMessageSent is read before NextFrame advances; when the message is complete or has no
        /// further frame it leaves the queue and the session ends with EOT, with OnAstmMessageSent
        /// raised only in the complete case. Otherwise the next frame is sent and timed.
        /// </summary>
        private void AcknowledgeFrame_NotifyCallback_QueueNextFrame(xAstmWireMessage awm_)
        {
            lock (awm_.SyncRoot)
            {
                awm_.AcknowledgeLastFrame();
                bool isComplete = awm_.WasMessageSent;
                xAstm1381Frame frameOut = awm_.NextFrame();
                if (frameOut == null || isComplete)
                { 
                    m_MessagesToDevice.Next();
                    TerminateAstmSession();
                    if (isComplete)
                        m_cb.OnAstmMessageSent(awm_.Storage);
                }
                else
                    SendNextFrame(frameOut);
            }
        }

        /// <summary>
        /// Consumer of m_FramesFromDevice. Frame text is appended to pb; a frame ending in ETB only
        /// adds text, and a frame ending in ETX triggers parsing of all text in pb. storage and
        /// recStack live across frames: storage gathers the records of one message and recStack
        /// holds the chain of open parent records until the L record empties it.
        /// </summary>
        private void FromDeviceQueProc(ManualResetEvent exitEvent_)
        {
            PacketBuffer pb = new PacketBuffer();
            Stack<xAstmRecordBase> recStack = new Stack<xAstmRecordBase>();
            xAstmStorage storage = null;
            bool fParseFailed = false;      // a record of the message in hand did not parse

            while (true)
            {
                // Polls every 100 ms; WaitOne returns true once the exit event is set.
                if (exitEvent_.WaitOne(100)) return;

                xAstm1381Frame frame = m_FramesFromDevice.Peek();
                if (frame == null) continue;

                m_FramesFromDevice.Next();
                frame.SerializeDataOnly(pb);
                // ETB marks text that continues in the next frame, so nothing is parsed yet.
                if (frame.frameTerm == eAstmControlChar.ETB) continue;

                try
                {
                    // A new storage starts with the first complete text of a message and is reused
                    // until that message ends.
                    if (storage == null) storage = new xAstmStorage();
                    // Each TryParseFrames call consumes one record; the loop ends when pb is used
                    // up, and pb is then cleared for the next text.
                    while (true)
                    {
                        if (pb.AtEndOfStream)
                        {
                            pb.Clear();
                            break;
                        }
                        // On a failed record the rest of this text is discarded, the message is
                        // flagged, and the whole frame is dumped to the log in wire form.
                        if (!TryParseFrames(pb, storage, recStack))
                        {
                            fParseFailed = true;
                            if (recStack.Count == 0) recStack.Push(storage.Header);     // the message still runs to its L record
                            pb.Clear();
                            PacketBuffer pbErr = new PacketBuffer();
                            m_log.BinaryDumpAt(LL.Error, "Unable to parse ASTM frame:", frame.Serialize(pbErr).GetRangeCopy(0, pbErr.Length), pbErr.Length);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception flags the message the same way; the thread keeps running.
                    fParseFailed = true;
                    m_log.Debug2(nameof(FromDeviceQueProc) + ex.Message);
                }

                // The stack is empty once an L record has cleared it, so the message is finished
                // and is either dropped or handed to OnAstmMessageReceived.
                if (recStack.Count == 0)
                {
                    pb.Clear();
                    try
                    {
                        // A message missing a record is dropped, not passed on as received.
                        if (fParseFailed)
                            m_log.Error("ASTM message dropped: a record of it did not parse");
                        else
                            m_cb.OnAstmMessageReceived(storage);
                    }
                    catch (Exception ex)
                    {
                        // A message the translator cannot take is dropped; the link goes on.
                        m_log.Error("Exception from OnAstmMessageReceived: " + ex.Message + "\n" + ex.StackTrace);
                    }
                    // Both are reset so the next frame starts a new message.
                    storage = null;
                    fParseFailed = false;
                }
            }
        }

        /// <summary>
        /// Parses one record at the current position, chosen by its type byte. Returns true on
        /// success or when only whitespace is left, false on a failed record or a type it does not
        /// handle, which includes I, J, K, N and any other byte. Records are read without children
        /// because each child arrives as its own record through this method. Q and P attach to the
        /// header, O to a patient and R to an order, and each is pushed so later records can find
        /// it; M and C attach to whatever record is on top and are not pushed.
        /// </summary>
        private bool TryParseFrames(PacketBuffer frameBuffer_, xAstmStorage storage_, Stack<xAstmRecordBase> recStack_)
        {
            frameBuffer_.ConsumeWhitespace();

            if (frameBuffer_.AtEndOfStream)
                return true;

            switch (frameBuffer_.PeekByte())
            {
                case (byte)'H':
                    // The header is read into the storage's own Header and pushed as the root of
                    // the stack.
                    if (storage_.Header.Deserialize(frameBuffer_, fReadChildren_: false))
                    {
                        recStack_.Push(storage_.Header);
                        return true;
                    }
                    // Logs and clears the errors the failed Deserialize left in storage.
                    DumpAndClearErrorLog(storage_);
                    return false;

                case (byte)'M':
                    if (recStack_.Count == 0)
                    {
                        storage_.ErrorList.Add($"Unexpected condition while parsing '{nameof(xAstmMfrInfo)}': recStack.Count = 0");
                    }
                    else
                    {
                        xAstmMfrInfo mfrInfo = new xAstmMfrInfo(storage_);
                        if (mfrInfo.Deserialize(frameBuffer_, fReadChildren_: false))
                        {
                            recStack_.Peek().MfrInfos.Add(mfrInfo);
                            return true;
                        }
                    }
                    DumpAndClearErrorLog(storage_);
                    return false;

                case (byte)'C':
                    if (recStack_.Count == 0)
                    {
                        storage_.ErrorList.Add($"Unexpected condition while parsing '{nameof(xAstmComment)}': recStack.Count = 0");
                    }
                    else
                    {
                        xAstmComment comment = new xAstmComment(storage_);
                        if (comment.Deserialize(frameBuffer_, fReadChildren_: false))
                        {
                            recStack_.Peek().Comments.Add(comment);
                            return true;
                        }
                    }
                    DumpAndClearErrorLog(storage_);
                    return false;

                case (byte)'Q':
                    xAstmHeader headerForQuery = FindParent<xAstmHeader, xAstmQuery>(storage_, recStack_);
                    if (headerForQuery != null)
                    {
                        xAstmQuery query = new xAstmQuery(storage_);
                        if (query.Deserialize(frameBuffer_, fReadChildren_: false))
                        {
                            headerForQuery.Queries.Add(query);
                            recStack_.Push(query);
                            return true;
                        }
                    }
                    DumpAndClearErrorLog(storage_);
                    return false;

                case (byte)'P':
                    xAstmHeader headerForPatient = FindParent<xAstmHeader, xAstmPatient>(storage_, recStack_);
                    if (headerForPatient != null)
                    {
                        xAstmPatient patient = new xAstmPatient(storage_);
                        if (patient.Deserialize(frameBuffer_, fReadChildren_: false))
                        {
                            headerForPatient.Patients.Add(patient);
                            recStack_.Push(patient);
                            return true;
                        }
                    }
                    DumpAndClearErrorLog(storage_);
                    return false;

                case (byte)'O':
                    xAstmPatient patientForOrder = FindParent<xAstmPatient, xAstmOrder>(storage_, recStack_);
                    if (patientForOrder != null)
                    {
                        xAstmOrder order = new xAstmOrder(storage_);
                        if (order.Deserialize(frameBuffer_, fReadChildren_: false))
                        {
                            patientForOrder.Orders.Add(order);
                            recStack_.Push(order);
                            return true;
                        }
                    }
                    DumpAndClearErrorLog(storage_);
                    return false;

                case (byte)'R':
                    xAstmOrder orderForResult = FindParent<xAstmOrder, xAstmResult>(storage_, recStack_);
                    if (orderForResult != null)
                    {
                        xAstmResult result = new xAstmResult(storage_);
                        if (result.Deserialize(frameBuffer_, fReadChildren_: false))
                        {
                            orderForResult.Results.Add(result);
                            recStack_.Push(result);
                            return true;
                        }
                    }
                    DumpAndClearErrorLog(storage_);
                    return false;

                case (byte)'L':
                    while (recStack_.Count > 0) recStack_.Pop();  // Clear the stack for next message.
                    // The stack is emptied even when the L record fails to parse;
                    // FromDeviceQueProc then pushes the header back so the message stays open.
                    if (storage_.Terminator.Deserialize(frameBuffer_)) return true;
                    DumpAndClearErrorLog(storage_);
                    return false;

                // These types reach the final return false and so take the parse failure path in
                // FromDeviceQueProc.
                case (byte)'I':
                case (byte)'J':
                case (byte)'K':
                case (byte)'N':         // Not implemented
                    break;
            }

            return false;
        }

        /// <summary>
        /// Pops records until a TParent is on top and returns it, leaving it on the stack. Example:
        /// with H, P, O, R open and a new O arriving, R and O are popped and the P now on top is
        /// returned. If the stack runs empty, two errors are added to storage_ and null is
        /// returned; records popped on the way are not restored. TChild only names the child in the
        /// error text.
        /// </summary>
        private TParent FindParent<TParent, TChild>(xAstmStorage storage_, Stack<xAstmRecordBase> recStack_) where TParent : class where TChild : class
        {
            xAstmRecordBase parent = null;

            while (true)
            {
                if (recStack_.Count == 0)
                {
                    storage_.ErrorList.Add($"Unexpected condition while parsing '{typeof(TParent).Name}': recStack.Count = 0");
                    break;
                }
                if (recStack_.Peek() is TParent)
                {
                    parent = recStack_.Peek();
                    break;
                }
                else recStack_.Pop();
            }
            if (parent == null)
            {
                storage_.ErrorList.Add($"Unable to find '{typeof(TParent).Name}' record to add '{typeof(TChild).Name}' record to.");
                return null;
            }
            else
                return parent as TParent;
        }

        /// <summary>
        /// Every 100 ms, when the link is Idle and a message is queued, bids for the line. The
        /// state is set to EnqOut before ENQ goes out so a quick reply on the data path is matched
        /// against EnqOut rather than Idle.
        /// </summary>
        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                if (exitEvent_.WaitOne(100)) return;
                if (AstmLinkState != eAstmLinkState.Idle) continue;   // Not yet - busy
                if (m_MessagesToDevice.isEmpty) continue;

                AstmLinkState = eAstmLinkState.EnqOut;
                m_cb.SendToDevice(eAstmControlChar.ENQ);
                m_TimerBox.StartTimer(eAstmTimer.EnqOut);
            }
        }

        /// <summary>
        /// A null frame is ignored. The frame is kept in m_LastFrame so SessionOut can resend it,
        /// sent in full wire form tagged with its Uid, and timed by FrameOut, which SessionOut
        /// stops on the device's reply.
        /// </summary>
        private void SendNextFrame(xAstm1381Frame frame_)
        {
            if (frame_ == null) return;

            m_LastFrame = frame_;
            PacketBuffer pb = new PacketBuffer();
            frame_.Serialize(pb);
            m_cb.SendToDevice(frame_.Uid, pb);
            m_TimerBox.StartTimer(eAstmTimer.FrameOut);
        }

        #region Utility Functions
        /// <summary>
        /// The ErrorList belongs to the message's storage, so clearing it keeps one record's errors
        /// from being logged again with the next failure.
        /// </summary>
        private void DumpAndClearErrorLog(xAstmStorage storage_)
        {
            m_log.Error("Accumulated errors: ");
            foreach (string err in storage_.ErrorList)
                m_log.Error(err);
            storage_.ErrorList.Clear();
        }

        /// <summary>
        /// Setting Idle lets ToDeviceQueProc start the next queued message on its next poll.
        /// </summary>
        private void TerminateAstmSession()
        {
            m_cb.SendToDevice(eAstmControlChar.EOT);
            AstmLinkState = eAstmLinkState.Idle;
        }
        #endregion
        #endregion

        #region Timer Handlers
        /// <summary>
        /// No answer to our ENQ: the session is closed with EOT and the message stays queued, so
        /// ToDeviceQueProc bids again.
        /// </summary>
        private void Handle_EnqOutTimeout(object sender_, EventArgs args_)
        {
            TerminateAstmSession();
        }

        /// <summary>
        /// Returns to Idle without EOT; a queued message then gets a fresh ENQ.
        /// </summary>
        private void Handle_ReceiverBusyTimeout(object sender_, EventArgs args_)
        {
            AstmLinkState = eAstmLinkState.Idle;
        }

        /// <summary>
        /// The contention wait ran out without a session; back to Idle so a queued message is bid
        /// for again.
        /// </summary>
        private void Handle_EnqContentionTimeout(object sender_, EventArgs args_)
        {
            AstmLinkState = eAstmLinkState.Idle;
        }

        /// <summary>
        /// The device did not answer a frame: the head message is reported failed and removed, then
        /// the session is closed.
        /// </summary>
        private void Handle_FrameOutTimeout(object sender_, EventArgs args_)
        {
            xAstmWireMessage awm = m_MessagesToDevice.Peek();
            if (awm != null)
            {
                m_log.Info("Instrument Failed to respond to a frame");
                m_cb.OnAstmMessageFail(awm.Storage);
                m_MessagesToDevice.Next();
            }
            TerminateAstmSession();
        }

        private void Handle_InterruptTimeout(object sender_, EventArgs args_)
        {
            TerminateAstmSession();
        }

        /// <summary>
        /// The device sent nothing within the frame gap, so the inbound session is given up without
        /// sending anything.
        /// </summary>
        private void Handle_ReceiveNextFrameTimeout(object sender_, EventArgs args_)
        {
            AstmLinkState = eAstmLinkState.Idle;
        }
        #endregion

        #region Members
        /// <summary>
        /// Maximum transmissions of one frame, counting the first; see the retry branch in
        /// HandleNewData.
        /// </summary>
        private const int            m_MaxFrameRetryCount = 6;

        private ILogger              m_log;
        private IAstm1381Callback    m_cb;

        private xAstm1381Frame       m_LastFrame;               // Keep this handon in case we need to retransmit.
        private ThreadProcImpl       m_ThreadFromDevice;
        private ThreadProcImpl       m_ThreadToDevice;
        /// <summary>
        /// Failed replies to the current frame; reset on every ACK.
        /// </summary>
        private int                  m_FrameRetryCount = 0;

        /// <summary>
        /// Holds inbound bytes across HandleNewData calls until a whole frame is there.
        /// </summary>
        private xAstm1381ParseState  m_ps = new xAstm1381ParseState();                               // The current input ASTM data stream state.
        private xAstmTimerBox        m_TimerBox = new xAstmTimerBox();                       // All ASTM 1381 timers
        /// <summary>
        /// Hand-off of checked inbound frames from the data path to FromDeviceQueProc.
        /// </summary>
        private SyncList<xAstm1381Frame>     m_FramesFromDevice = new SyncList<xAstm1381Frame>();
        /// <summary>
        /// The head entry is the message being sent; it is removed with Next when it completes or
        /// fails.
        /// </summary>
        private SyncList<xAstmWireMessage>   m_MessagesToDevice = new SyncList<xAstmWireMessage>();
        #endregion
    }
}
