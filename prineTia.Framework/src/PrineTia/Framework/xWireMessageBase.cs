/*
 * Serializes and parses messages that travel between processes, mapping each concrete class to a
 * kvMessageType through an attribute. When the type is initialized, each tagged class in this
 * assembly is recorded under its tag. Serialize writes the running class's tag, the common header
 * fields and the parameters, then lets the subclass write its own fields. Parsing runs the other
 * way: the tag picks the class, its parameterless constructor creates it, and the header is read
 * before the subclass reads its fields in the order it wrote them. Messages also act as disk queue
 * entries keyed by MessageUid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace prineTia.Framework
{
    /// <summary>
    /// Marks a wire message class with the kvMessageType that Serialize writes first and that
    /// parsing uses to pick the class.
    /// </summary>
    public class WireMessageTypeTagAttribute : Attribute
    {
        public kvMessageType TypeTag { get; set; }

        public WireMessageTypeTagAttribute(kvMessageType typeTag_)
        {
            TypeTag = typeTag_;
        }
    }
    /// <summary>
    /// Without this attribute, Serialize cannot find a tag for the class and Deserialize cannot
    /// create it.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.WebPortalReport)]
    public class xwmWebPortalReport : xWireMessageBase
    {
        public Guid RefMessageUid;
        public Guid ClientUid;
        public string Accno;
        public string ClientId;
        public string Mrn;
        public string VisitId;
        public int Sid;
        public string Url;
        public string Creds;
        public byte[] BinaryBlob;


        #region construction/destruction
        public xwmWebPortalReport() { }
        protected xwmWebPortalReport(xwmWebPortalReport other_) : base(other_)
        {
            RefMessageUid = other_.RefMessageUid;
            ClientUid = other_.ClientUid;
            Accno = other_.Accno;
            ClientId = other_.ClientId;
            Mrn = other_.Mrn;
            VisitId = other_.VisitId;
            Sid = other_.Sid;
            Url = other_.Url;
            Creds = other_.Creds;
            BinaryBlob = other_.BinaryBlob.CloneBlob();
        }
        public override object Clone()
        {
            return new xwmWebPortalReport(this);
        }
        public static implicit operator byte[] (xwmWebPortalReport msg_)
        {
            return msg_.Serialize();
        }
        #endregion
        /// <summary>
        /// The order here must match DeserializeDerived, which reads the same ten fields in this
        /// sequence.
        /// </summary>
        protected override void SerializeDerived()
        {
            write(RefMessageUid);
            write(ClientUid);
            write(Accno);
            write(ClientId);
            write(Mrn);
            write(VisitId);
            write(Sid);
            write(Url);
            write(Creds);
            write(BinaryBlob, false);
        }
        protected override void DeserializeDerived(PacketBuffer pb_)
        {
            read(pb_, ref RefMessageUid);
            read(pb_, ref ClientUid);
            read(pb_, ref Accno);
            read(pb_, ref ClientId);
            read(pb_, ref Mrn);
            read(pb_, ref VisitId);
            read(pb_, ref Sid);
            read(pb_, ref Url);
            read(pb_, ref Creds);
            read(pb_, ref BinaryBlob);
        }
    }
    public abstract class xWireMessageBase : xWireMessageSerializer, IDiskQueueEntry
    {
        protected static Dictionary<kvMessageType, string> s_msgTypeMap;

        /// <summary>
        /// Only this assembly's types are scanned, and only attributes declared directly on a type
        /// count, so a subclass of a tagged class gets no entry unless it carries the attribute
        /// itself. ToDictionary throws on a duplicate key, so two classes sharing a tag make the
        /// type initializer fail, and any use of xWireMessageBase then throws
        /// TypeInitializationException.
        /// </summary>
        static xWireMessageBase()
        {
            Type attr_type = typeof(WireMessageTypeTagAttribute);
            s_msgTypeMap = Assembly.GetExecutingAssembly().GetTypes().Where((t) => t.GetCustomAttributes(attr_type, false).Count() > 0).ToDictionary((key) => ((WireMessageTypeTagAttribute)key.GetCustomAttributes(attr_type, false).First()).TypeTag, (val) => val.AssemblyQualifiedName);
        }

        /// <summary>
        /// This indexer is write-only: msg["name"] = value adds the pair to Params.
        /// </summary>
        public string this[string paramName_, string default_ = null] { set { Params.Add(paramName_, value); } }
        public Guid MessageUid;
        public kvKey SendingEntityUidType;
        public Guid SendingEntityUid;
        public kvKey RecipientEntityUidType;
        public Guid RecipientEntityUid;
        public Guid SourceDeviceUid;
        public xParamDictionary Params = new xParamDictionary();

        protected xWireMessageBase() { }
        protected xWireMessageBase(xWireMessageBase other_)
        {
            MessageUid = other_.MessageUid;
            SendingEntityUidType = other_.SendingEntityUidType;
            SendingEntityUid = other_.SendingEntityUid;
            RecipientEntityUidType = other_.RecipientEntityUidType;
            RecipientEntityUid = other_.RecipientEntityUid;
            SourceDeviceUid = other_.SourceDeviceUid;
            Params = other_.Params.Clone();
        }

        /// <summary>
        /// After the type tag, this writes the header in the order DeserializeBase reads it back,
        /// with Params written as a count followed by that many name and value strings.
        /// </summary>
        protected void StartMessage()
        {
            if (m_pb == null)
                m_pb = new PacketBuffer(5);

            // The tag is found by a reverse lookup on the assembly-qualified name, and First
            // throws InvalidOperationException when the running class has no WireMessageTypeTag
            // attribute.
            kvMessageType mt = s_msgTypeMap.Where((kv) => kv.Value == this.GetType().AssemblyQualifiedName).First().Key;
            write(mt);
            // A Uid is assigned only once, so serializing the same message again keeps its
            // MessageUid.
            if (MessageUid == Guid.Empty)
                MessageUid = Guid.NewGuid();
            write(MessageUid);
            write(SendingEntityUidType);
            write(SendingEntityUid);
            write(RecipientEntityUidType);
            write(RecipientEntityUid);
            write(SourceDeviceUid);
            writeListHeader(Params.Count);
            foreach (var kv in Params)
            {
                write(kv.Key);
                write(kv.Value);
            }
        }
        public override byte[] Serialize()
        {
            StartMessage();
            SerializeDerived();
            byte[] ab = FinalizeMessage();
            return ab;
        }
        /// <summary>
        /// RemoveMessage runs on ps_ whether parsing succeeds or throws.
        /// </summary>
        public static xWireMessageBase Deserialize(xWireParseState ps_)
        {
            try
            {
                return Deserialize(ps_.MessageType, ps_.m_buf);
            }
            finally
            {
                ps_.RemoveMessage();
            }
        }
        public static xWireMessageBase Deserialize(kvMessageType msgType_, PacketBuffer pb_)
        {
            if (!s_msgTypeMap.TryGetValue(msgType_, out string typeName))
                throw new Exception("Message type '"+ msgType_.GetFullName() + "' is not mapped to class type");

            Type t = Type.GetType(typeName);
            // Activator needs a public parameterless constructor on the mapped class, such as
            // xwmWebPortalReport has.
            xWireMessageBase msg = Activator.CreateInstance(t) as xWireMessageBase;
            try
            {
                msg.DeserializeBase(pb_);
                return msg;
            }
            catch (System.IO.EndOfStreamException ex)
            {
                // A buffer that runs out mid-message becomes a WireMessageParsingException naming
                // the class; a nested parsing error is rethrown with the class-specific prefix,
                // and other exception types pass through unwrapped.
                throw new WireMessageParsingException(Errors.WireMessage_PrematureEndOfStream(t), ex);
            }
            catch (WireMessageParsingException ex)
            {
                throw new WireMessageParsingException(Errors.WireMessage_ParsingException(t) + ex.Message, ex);
            }
        }
        /// <summary>
        /// Unlike the overload above, this uses T directly without the type map and reports failure
        /// as false, with msg_ left null, instead of throwing; Debug.Assert shows the failure in
        /// debug builds only.
        /// </summary>
        public static bool Deserialize<T>(PacketBuffer pb_, out T msg_) where T : xWireMessageBase, new()
        {
            msg_ = null;
            try
            {
                T msg = Activator.CreateInstance<T>();
                msg.DeserializeBase(pb_);
                msg_ = msg;
                return true;
            }
            catch(Exception ex)
            {
                Debug.Assert(false, "Exception while trying to deserialize message '" +
                    typeof(T).FullName + "': " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// The buffer must be positioned after the type byte and the 32-bit value that follows it:
        /// the RPC paths start at offset 5, and DQE_Deserialize reads both before calling here.
        /// Parameters are added to this instance's Params.
        /// </summary>
        private void DeserializeBase(PacketBuffer pb_)
        {
            read(pb_, ref MessageUid);
            read(pb_, ref SendingEntityUidType);
            read(pb_, ref SendingEntityUid);
            read(pb_, ref RecipientEntityUidType);
            read(pb_, ref RecipientEntityUid);
            read(pb_, ref SourceDeviceUid);
            int cnt = readListHeader(pb_);
            for (int i = 0; i < cnt; i++)
            {
                string name = string.Empty;
                string value = string.Empty;
                read(pb_, ref name);
                read(pb_, ref value);
                Params.Add(name, value);
            }
            DeserializeDerived(pb_);
        }

        #region IDiskQueueEntry
        /// <summary>
        /// The entry Uid is always MessageUid, and assigning it has no effect.
        /// </summary>
        Guid IDiskQueueEntry.DQE_EntryUid { get => MessageUid; set { } }
        /// <summary>
        /// The timestamp and status stay on this instance only; DQE_Serialize does not write them.
        /// </summary>
        DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }
        kvStatusCode IDiskQueueEntry.DQE_Status { get; set; }
        /// <summary>
        /// Writes MessageUid, then the class's assembly-qualified name, then the full serialized
        /// message.
        /// </summary>
        void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_)
        {
            pb_.Write(MessageUid);
            pb_.WriteStringWithLen(this.GetType().AssemblyQualifiedName);
            pb_.Write(this.Serialize());
        }
        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
        {
            MessageUid = pb_.ReadGuid();
            string assyQname = pb_.ReadStringWithLen();
            // The type byte and the Int32 after it are read only to move past them; no class is
            // looked up here, so this must be called on an instance of the right type.
            kvMessageType mt = (kvMessageType)pb_.ReadByte();
            int length = pb_.ReadInt32();
            DeserializeBase(pb_);
        }
        #endregion
    }
}
