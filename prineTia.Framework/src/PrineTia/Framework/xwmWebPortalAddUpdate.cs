/*
 * Defines a wire message that carries two Guids, six strings and the integer Sid, tagged with the
 * WebPortalAddUpdate message type. SerializeDerived writes the nine fields in a fixed order, and
 * DeserializeDerived reads them back in exactly that order. Clone builds a separate message
 * through the protected copy constructor.
 */
using System;

namespace prineTia.Framework
{
    [WireMessageTypeTag(kvMessageType.WebPortalAddUpdate)]
    public class xwmWebPortalAddUpdate : xWireMessageBase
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
        public xwmWebPortalAddUpdate() { }
        // clone servers as copy cnstructor
        protected xwmWebPortalAddUpdate(xwmWebPortalAddUpdate other_)
            : base(other_)
        {
            // Guids are value types and strings are immutable, so reassigning a field on either
            // message later does not change the other.
            RefMessageUid = other_.RefMessageUid;
            ClientUid=other_.ClientUid;
            Accno = other_.Accno;
            ClientId = other_.ClientId;
            Mrn = other_.Mrn;
            VisitId = other_.VisitId;
            Sid = other_.Sid;
            Url = other_.Url;
            Creds = other_.Creds;
        }
        public override object Clone() { return new xwmWebPortalAddUpdate(this); }
        /// <summary>
        /// Lets the message be passed wherever a byte[] is expected. A null message throws
        /// NullReferenceException here.
        /// </summary>
        public static implicit operator byte[](xwmWebPortalAddUpdate msg_) { return msg_.Serialize(); }
        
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
        }
        protected override void DeserializeDerived(PacketBuffer pb_)
        {
            // The reads must mirror SerializeDerived exactly. Sid is the only int among the
            // strings, so moving it on one side alone would misread every field after it.
            read(pb_, ref RefMessageUid);
            read(pb_, ref ClientUid);
            read(pb_, ref Accno);
            read(pb_, ref ClientId);
            read(pb_, ref Mrn);
            read(pb_, ref VisitId);
            read(pb_, ref Sid);
            read(pb_, ref Url);
            read(pb_, ref Creds);
        }
    }
}
