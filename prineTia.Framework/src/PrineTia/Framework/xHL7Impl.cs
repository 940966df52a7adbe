/*
 * Splits an incoming byte stream into framed HL7 messages, deserializes each into an xHL7Storage
 * and hands it to the callback. It also checks host replies for acceptance and serializes outgoing
 * messages to the translator's connector. HandelNewData uses a two-state machine, Idle and
 * Receiving, and keeps partial frames in m_buffer between calls. Initialize must run before any
 * other member, because it supplies the log, callback and translator that the others use.
 */
using System;
using System.Linq;

namespace prineTia.Framework
{
    public class xHL7Impl
    {
        eHL7State m_HL7State;
        /// <summary>
        /// Holds the bytes of the current frame. In Receiving it carries a partial frame from one
        /// HandelNewData call to the next.
        /// </summary>
        PacketBuffer m_buffer;
        ILogger m_log;
        IHl7CallBack m_cb;
        xTranslatorBase m_trans;
        /// <summary>
        /// Applied to every storage that is deserialized or sent. It defaults to yyyyMMddHHmmss
        /// through Initialize.
        /// </summary>
        string m_datetimeFormat;

        public xHL7Impl()
        {

        }
        public eHL7State HL7State {
            get { return m_HL7State; }
            // The setter logs each change, so it needs m_log from Initialize. HandelNewData
            // assigns m_HL7State directly and so bypasses this log line.
            set
            {
                m_HL7State = value;
                m_log.Debug("HL7State transition: eHL7State." + m_HL7State.ToString());
            }
        }
        public void Initialize(xTranslatorBase translator_, IHl7CallBack cb_, string datetimeFormat="yyyyMMddHHmmss")
        {
            m_cb = cb_;
            m_trans = translator_;
            m_log = m_trans.Log;
            m_HL7State = eHL7State.Idle;
            m_datetimeFormat = datetimeFormat;

        }


        public void SetDateTimeFormat(string dateTimeFormat_)
        {
            m_datetimeFormat = dateTimeFormat_;
        }
        /// <summary>
        /// Treats byte 0x0B as the frame start and the pair 0x1C 0x0D as the frame end. Each
        /// complete frame triggers one OnHl7MessageReceived call. Bytes after an end marker are fed
        /// back in recursively, so one chunk can yield several messages.
        /// </summary>
        public void HandelNewData(PacketBuffer pb_)
        {
            try
            {
                switch (HL7State)
                {
                    case eHL7State.Idle:
                        {




                            // A fresh buffer here discards whatever an earlier frame left behind.
                            m_buffer = new PacketBuffer();
                            m_buffer.Write(pb_.GetRangeCopy(0, pb_.Length));

                            // Bytes before the start marker are dropped. If there is no start
                            // marker at all, the whole chunk is ignored and the state stays Idle.
                            int i = m_buffer.GetPatternPosition((byte)0x0B);
                            if (i < 0) return; //Didn't find the start bit
                            else if (i > 0) m_buffer.RemoveRange(0, i);

                            byte[] pattern = new byte[] { 0x1c, 0x0D };

                            int j = m_buffer.GetPatternPosition(0, pattern);
                            if (j < 0)
                            {
                                //Patten not found
                                m_HL7State = eHL7State.Receiving;
                                return;
                            }
                            //Found

                            xHL7Storage storage = new xHL7Storage();
                            storage.RecordDelimiter1 = '\n';
                            storage.DateTimeFormat = m_datetimeFormat;
                            PacketBuffer rest = new PacketBuffer();
                            // For a 10-byte buffer with 0x0B at 0 and 0x1C at 6, rest gets bytes 8
                            // and 9 (10 - 6 - 2 = 2). Removing from 6 leaves bytes 0 to 5, and
                            // dropping byte 0 leaves a 5-byte message body.
                            rest.Write(m_buffer.GetRangeCopy(j + 2, m_buffer.Length - j - 2));
                            m_buffer.RemoveRange(j, m_buffer.Length - j);
                            m_buffer.RemoveRange(0, 1);
                            storage.Deserialize(m_buffer, true);
                            m_cb.OnHl7MessageReceived(storage);
                            m_HL7State = eHL7State.Idle;
                            if (rest.Length > 0) HandelNewData(rest);

                            break;
                        }
                    case eHL7State.Receiving:
                        {
                            // New bytes are appended to the pending frame, and the end marker is
                            // searched for again from the start of the buffer.
                            m_buffer.Write(pb_.GetRangeCopy(0, pb_.Length));
                            byte[] pattern = new byte[] { 0x1c, 0x0D };
                            int j = m_buffer.GetPatternPosition(0, pattern);
                            if (j < 0)
                            {
                                //Patten not found
                                m_HL7State = eHL7State.Receiving;
                                return;
                            }

                            xHL7Storage storage = new xHL7Storage();
                            storage.DateTimeFormat = m_datetimeFormat;
                            PacketBuffer rest = new PacketBuffer();
                            rest.Write(m_buffer.GetRangeCopy(j + 2, m_buffer.Length - j - 2));
                            m_buffer.RemoveRange(j, m_buffer.Length - j);
                            m_buffer.RemoveRange(0, 1);

                            storage.RecordDelimiter1 = '\n';
                            storage.Deserialize(m_buffer, true);
                            m_cb.OnHl7MessageReceived(storage);
                            m_buffer.Clear();
                          
                            m_HL7State = eHL7State.Idle;
                            if (rest.Length > 0) HandelNewData(rest);
                            break;
                        }




               

                }
            }
            catch (Exception ex)
            {
                m_log.Error("Exception: " + ex.StackTrace);
                // Any failure resets the state to Idle, so the partial frame is abandoned and the
                // next chunk must begin with a start marker.
                m_HL7State = eHL7State.Idle;
            }


        }
        /// <summary>
        /// Reports the outcome of a sent message to the callback with OnMessageComplete. The
        /// message is accepted only when its type starts with ACK, in any case, and its MSA code is
        /// ApplicationAccept. fExpectAck only adds an error log; processing continues either way.
        /// </summary>
        public void HandleAckData(xHL7Storage storage_, bool fExpectAck)
        {
            try
            {
                PacketBuffer pb = new PacketBuffer();
                storage_.Serialize(pb);
                m_log.Debug4("Received from Host:");
                m_log.Debug4(pb.GetRangeCopyAsString(0, pb.Length));
                if(!fExpectAck) m_log.Error("Received unexpected Ack/Nak from host.");
                if(string.IsNullOrEmpty(storage_.Header.f09_MessageType) || !storage_.Header.f09_MessageType.ToUpper().StartsWith("ACK"))
                {
                    //Unsupported Message
                    m_log.Info("Unsupported message type: " +storage_.Header.f09_MessageType);
                    m_cb.OnMessageComplete(false, "Unsupported message type: "+storage_.Header.f09_MessageType+"Received instead of ACK", true);
                    return;
                }
                // Any code other than ApplicationAccept counts as a rejection, and the MSA f03
                // text is passed on to the callback.
                if (storage_.Header.MSA_Segment.f01_AcknowledgementCode != eAcknowledgementCode.ApplicationAccept)
                    m_cb.OnMessageComplete(false, "Host Nak'ed message\n" + storage_.Header.MSA_Segment.f03_Message, true);
                else
                    m_cb.OnMessageComplete(true, "Host Acked message", true);
            }
            catch (Exception ex)
            {
                m_log.Error("Exception: " + ex.StackTrace);
            }


        }
        /// <summary>
        /// useVT selects SerializeToWireFormat over plain Serialize. Each send gets a new Guid and
        /// goes to the resource uid that the callback provides.
        /// </summary>
        public void SendMessageToDevice(xHL7Storage storage_, xParamDictionary params_, bool useVT=true)
        {
            try
            {
                PacketBuffer buf = new PacketBuffer();
                storage_.DateTimeFormat = m_datetimeFormat;
                if(useVT) storage_.SerializeToWireFormat(buf);
                else storage_.Serialize(buf);
                
                m_log.Debug4("Sending Message\n" + buf.GetRangeCopyAsString(0, buf.Length));
                Guid uid = System.Guid.NewGuid();
                m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), uid, buf, params_);
            }
            catch (Exception ex)
            {
                m_log.Error("Exception: " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Sends without parameters by passing null for params_.
        /// </summary>
        public void SendMessageToDevice(xHL7Storage storage_ , bool useVT = true)
        {
            SendMessageToDevice(storage_, null, useVT);
        }
        public void Destroy()
        {

        }

    }

    /// <summary>
    /// Groups the single-letter bill type codes as string constants.
    /// </summary>
    public class eHL7BillType
    {
        public const string Patient = "P";
        public const string Client = "C";
        public const string ThirdParty = "T";
    }
}
