/*
 * Base of the HL7 host translators (an EHR or LIS linked over MLLP through xHL7Impl).
 * From the host: an ORM or ADT is answered with an ACK (AE with the errors when it can't be used) and
 * posted to the data server as an xwmOrder or xwmADT holding the HL7 text.
 * To the host: a wire message routed to the module (xwmResults, ...) is made HL7 (xHL7Conversions),
 * queued in <module>-queue.db and sent one at a time; the host's ACK completes it (status to the
 * data server, audit hooks), a NAK fails it, and one not answered within ack_timeout seconds stays
 * queued. Errors go to <module>-auditerrors.db. Subclasses set the date format and the code maps,
 * describe the device, reshape every message (TranslateStorage) and write the audit entries.
 */
using System;
using System.IO;

namespace prineTia.Framework
{
    public abstract class xHl7TranslatorBase : xTranslatorBase, IHl7CallBack
    {
        protected xHL7Impl m_xHL7Impl = new xHL7Impl();
        protected xParamDictionary m_mapRace;
        protected xParamDictionary m_mapSex;
        protected xParamDictionary m_mapRelationship;
        protected DiskBackedSyncList<AuditQueEntry> m_AuditQueue;
        protected DiskBackedSyncList<AuditQueEntry> m_AuditFile;
        protected int m_AuditLimit;

        private readonly object m_lock = new object();
        private readonly xHL7Timers m_xHL7Timers = new xHL7Timers();
        private AuditLog m_AuditLog;
        private DiskBackedSyncList<xHL7LogEntry> m_OutQueue;
        private xHL7LogEntry m_InFlight;
        private Guid m_ResourceUid = Guid.Empty;
        private int m_AckTimeout;

        protected xHl7TranslatorBase(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
        }

        #region overridables
        protected virtual void InitializeHl7Translator() { }

        protected abstract xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_);

        /// <summary>
        /// Reshapes every message, to or from the host; what can't be done goes into ErrorList.
        /// </summary>
        protected virtual xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            return storage_;
        }

        /// <summary>
        /// Called for each message the host acknowledged or refused, and each order taken from it.
        /// </summary>
        protected virtual void CreateAnAuditEntry(xHL7Storage storage_, kvStatusCode status_) { }

        /// <summary>
        /// Called with the HL7 text of the same messages as CreateAnAuditEntry.
        /// </summary>
        protected virtual void CreateFileAuditEntry(string message_, kvStatusCode status_) { }
        #endregion

        /// <summary>
        /// Replaces each patient's sex (PID-8) and race (PID-10) by its value in m_mapSex and
        /// m_mapRace; a code the map lacks, or a map left null, stays as it is. No segment the HL7
        /// model keeps carries a relationship code, so m_mapRelationship is not applied. Every
        /// caller passes false but 029 (true); nothing says what the flag selects, so it changes
        /// nothing here.
        /// </summary>
        protected void SanitizeAll(xHL7Storage storage_, bool fFlag_)
        {
            foreach (xHL7Patient patient in storage_.Header.Patients)
            {
                patient.f08_sex = MapCode(m_mapSex, patient.f08_sex);
                patient.f10_Race = MapCode(m_mapRace, patient.f10_Race);
            }
        }

        protected override void InitializeTranslator()
        {
            m_AuditLimit = m_params.ParamInt("audit_limit", "500");
            m_AuditLog = new AuditLog(m_log, ModuleName);
            m_AuditQueue = m_AuditLog.m_AuditQueue;
            m_AuditFile = m_AuditLog.m_AuditFile;
            m_OutQueue = new DiskBackedSyncList<xHL7LogEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
            m_OutQueue.ReadFromDisk();
            m_AckTimeout = m_params.ParamInt("ack_timeout", "30");
            m_xHL7Timers.Initialize(m_AckTimeout, this);
            m_xHL7Impl.Initialize(this, this);
            InitializeHl7Translator();
        }

        protected override void DestroyTranslator()
        {
            m_xHL7Timers.distroyTimer();
            m_xHL7Impl.Destroy();
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            HandleMessage((dynamic)xm_);
        }

        #region messages
        private void HandleMessage(xmRun xm_)
        {
            LinkState = eLinkState.Connecting;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            PostToParent(ProcessDeviceInfoReq(xm_));
        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            lock (m_lock)
            {
                m_ResourceUid = xm_.ResourceUid;
                LinkState = eLinkState.Established;
                SendNext();
            }
        }

        private void HandleMessage(xmResourceClosed xm_)
        {
            lock (m_lock)
            {
                if (xm_.ResourceUid != m_ResourceUid)
                    return;
                // A message still waiting for its ACK stays queued and goes again on the next connection.
                m_xHL7Timers.stopTimer();
                m_InFlight = null;
                m_ResourceUid = Guid.Empty;
                LinkState = eLinkState.Disconnected;
            }
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            m_xHL7Impl.HandelNewData(xm_.Data);
        }

        /// <summary>
        /// A wire message for the host: made HL7, reshaped and queued.
        /// </summary>
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            xWireMessageBase xwm = xm_.xwmMessage;
            xHL7Storage storage;
            try
            {
                storage = new xHL7Conversions().xwmToHL7(xwm, m_params, m_module);
            }
            catch (Exception ex)
            {
                ReportError(xwm.MessageUid, xwm.GetType().Name + ": " + ex.Message);
                return;
            }
            storage = Translate(storage);
            if (storage.ErrorList.Count > 0)
            {
                ReportError(xwm.MessageUid, string.Join("\n", storage.ErrorList));
                return;
            }
            lock (m_lock)
            {
                m_OutQueue.Add(new xHL7LogEntry { MessageUid = xwm.MessageUid, ContainerXwmType = xwm.GetType().Name, Storage = storage });
                SendNext();
            }
        }
        #endregion

        #region IHl7CallBack
        public Guid ProvideResourceUid()
        {
            return m_ResourceUid;
        }

        /// <summary>
        /// A message from the host: an ACK completes the message in flight; an ORM or ADT is
        /// acknowledged and posted to the data server.
        /// </summary>
        public void OnHl7MessageReceived(xHL7Storage storage_)
        {
            string type = storage_.Header.f09_MessageType ?? string.Empty;
            if (type.StartsWith("ACK", StringComparison.OrdinalIgnoreCase))
            {
                m_xHL7Impl.HandleAckData(storage_, m_InFlight != null);
                return;
            }

            xHL7Storage ack = MakeAck(storage_);
            xWireMessageBase xwm = null;
            if (storage_.ErrorList.Count == 0)
            {
                SanitizeAll(storage_, false);
                storage_ = Translate(storage_);
            }
            if (storage_.ErrorList.Count == 0)
            {
                byte[] blob = BlobOf(storage_);
                if (type.StartsWith("ORM", StringComparison.OrdinalIgnoreCase))
                    xwm = new xwmOrder { BlobType = kvKey.HL7, BinaryBlob = blob };
                else if (type.StartsWith("ADT", StringComparison.OrdinalIgnoreCase))
                    xwm = new xwmADT { BlobType = kvKey.HL7, BinaryBlob = blob };
                else
                    storage_.ErrorList.Add("Unsupported message type: " + type);
            }
            if (storage_.ErrorList.Count > 0)
            {
                string errors = string.Join("\n", storage_.ErrorList);
                ReportError(Guid.Empty, errors);
                SendAck(ack, eAcknowledgementCode.ApplicationError, errors);
                return;
            }

            Audit(storage_, kvStatusCode.Complete);
            SendAck(ack, eAcknowledgementCode.ApplicationAccept, string.Empty);
            xwm.SendingEntityUidType = kvKey.EngineUID;
            xwm.SendingEntityUid = ConfigDb.Instance.EngineUid;
            xwm.RecipientEntityUidType = kvKey.DataServerUID;
            xwm.SourceDeviceUid = ModuleUid;
            PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, xwm));
        }

        public void OnHL7MessageSent(xHL7Storage storage_) { }

        public void OnHl7MessageFail(xHL7Storage storage_) { }

        public void OnAckTimeout()
        {
            OnMessageComplete(false, string.Format("No ACK from the host within {0} s; the message stays queued.", m_AckTimeout), false);
        }

        /// <summary>
        /// Ends the message in flight: its status goes to the data server; fClear takes it off the
        /// queue (and audits it), otherwise it is sent again with the next message or connection.
        /// </summary>
        public void OnMessageComplete(bool pass_, string statusmsg_ = "Successfully sent", bool fClear = true)
        {
            lock (m_lock)
            {
                xHL7LogEntry entry = m_InFlight;
                if (entry == null)
                    return;
                m_xHL7Timers.stopTimer();
                m_InFlight = null;
                if (fClear)
                {
                    m_OutQueue.Remove(entry);
                    Audit(entry.Storage, pass_ ? kvStatusCode.Complete : kvStatusCode.Error);
                }
                if (pass_)
                    SendStatusMessage(entry.MessageUid, kvStatusCode.Complete, statusmsg_);
                else
                    ReportError(entry.MessageUid, statusmsg_);
                if (fClear)
                    SendNext();
            }
        }
        #endregion

        #region helpers
        private void SendNext()
        {
            if (m_InFlight != null || m_ResourceUid == Guid.Empty || m_OutQueue.isEmpty)
                return;
            m_InFlight = m_OutQueue.Peek();
            m_xHL7Impl.SendMessageToDevice(m_InFlight.Storage);
            m_xHL7Timers.startTimer();
        }

        private xHL7Storage Translate(xHL7Storage storage_)
        {
            try
            {
                return TranslateStorage(storage_);
            }
            catch (Exception ex)
            {
                storage_.ErrorList.Add(ex.Message);
                return storage_;
            }
        }

        /// <summary>
        /// The ACK of a host message: its MSH with sender and receiver swapped, MSA with its control id.
        /// </summary>
        private xHL7Storage MakeAck(xHL7Storage storage_)
        {
            xHL7Storage ack = storage_.Clone();
            xHL7Header msh = storage_.Header;
            ack.Header.f03_SendingApplication = msh.f05_ReceivingApplication;
            ack.Header.f04_SendingFacility = msh.f06_ReceivingFacility;
            ack.Header.f05_ReceivingApplication = msh.f03_SendingApplication;
            ack.Header.f06_ReceivingFacility = msh.f04_SendingFacility;
            ack.Header.f07_Timestamp = DateTimeOffset.Now;
            string[] type = (msh.f09_MessageType ?? string.Empty).Split(storage_.ComponentDelimiter);
            ack.Header.f09_MessageType = type.Length > 1 ? "ACK" + storage_.ComponentDelimiter + type[1] : "ACK";
            ack.Header.MSA_Segment = new xHL7MSA(ack) { f02_MessageControlId = msh.f10_MessageControlId };
            return ack;
        }

        private void SendAck(xHL7Storage ack_, string code_, string text_)
        {
            ack_.Header.MSA_Segment.f01_AcknowledgementCode = code_;
            ack_.Header.MSA_Segment.f03_Message = ack_.Escape(text_.Replace('\n', ' '));
            m_xHL7Impl.SendMessageToDevice(ack_);
        }

        private void ReportError(Guid refUid_, string text_)
        {
            m_log.Error("{0}: {1}", ModuleName, text_);
            m_AuditLog.CreateAuditError(text_, m_AuditLimit);
            if (refUid_ != Guid.Empty)
                SendStatusMessage(refUid_, kvStatusCode.Error, text_);
        }

        private void Audit(xHL7Storage storage_, kvStatusCode status_)
        {
            try
            {
                CreateAnAuditEntry(storage_, status_);
                CreateFileAuditEntry(PacketEncoding.GetString(BlobOf(storage_)), status_);
            }
            catch (Exception ex)
            {
                m_log.Error("{0}: audit failed: {1}", ModuleName, ex.Message);
            }
        }

        private static byte[] BlobOf(xHL7Storage storage_)
        {
            PacketBuffer pb = storage_.Serialize(new PacketBuffer());
            return pb.GetRangeCopy(0, pb.Length);
        }

        private static string MapCode(xParamDictionary map_, string code_)
        {
            string value;
            return map_ != null && code_ != null && map_.TryGetValue(code_, out value) ? value : code_;
        }
        #endregion
    }
}
