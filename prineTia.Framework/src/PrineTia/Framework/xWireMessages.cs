/*
 * Defines the concrete message types sent over the wire. Each is a class tagged with a
 * kvMessageType through WireMessageTypeTag and derived from xWireMessageBase, or from
 * xRpcMessageBase for the RPC pair. Every type follows the same pattern: public fields hold the
 * payload, a protected copy constructor backs Clone, an implicit conversion to Byte[] returns
 * Serialize(), and SerializeDerived and DeserializeDerived write and read the type's own fields.
 * The layout is positional, so each DeserializeDerived must read exactly the fields its
 * SerializeDerived wrote, in the same order and with the same types. Many types share a blob
 * layout in which a kvKey written first decides whether a string or a byte array follows.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace prineTia.Framework {
    #region xWireMessages...

    /// <summary>
    /// Carries a Guid in RefMessageUid and a kvStatusCode. Both are written and read in that order,
    /// so swapping one call on either side would make the other side read the Guid's bytes as the
    /// code and the code's bytes as the Guid.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.Status)]
    public class xwmStatus : xWireMessageBase {
        public Guid RefMessageUid;
        public kvStatusCode StatusCode;
        public xwmStatus() { }
        /// <summary>
        /// Both fields are value types, so plain assignment gives the clone its own copy; other_ is
        /// also passed to the base copy constructor for the base's state.
        /// </summary>
        protected xwmStatus(xwmStatus other_) : base(other_) { RefMessageUid = other_.RefMessageUid; StatusCode = other_.StatusCode; }
        public override object Clone() { return new xwmStatus(this); }
        /// <summary>
        /// Lets an xwmStatus be used wherever a Byte[] is expected. Each conversion calls Serialize
        /// again, so assigning the same message to two byte-array variables serializes it twice.
        /// </summary>
        public static implicit operator Byte[](xwmStatus msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() { write(RefMessageUid); write(StatusCode); }
        protected override void DeserializeDerived(PacketBuffer pb_) { read(pb_, ref RefMessageUid); read(pb_, ref StatusCode); }
    }
    /// <summary>
    /// The payload is BlobType followed by exactly one of the two blobs: StringBlob when BlobType
    /// is kvKey.Text, BinaryBlob for any other value. The field that is not chosen is neither
    /// written nor read, so after deserializing it keeps what it held before, which is null on a
    /// new instance.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.Results)]
    public class xwmResults : xWireMessageBase {
        public kvKey BlobType;
        public string StringBlob;
        public byte[] BinaryBlob;
        public xwmResults() { }
        /// <summary>
        /// StringBlob is assigned directly because strings are immutable, while BinaryBlob is
        /// passed through CloneBlob rather than assigned.
        /// </summary>
        protected xwmResults(xwmResults other_) : base(other_) { BlobType = other_.BlobType; StringBlob = other_.StringBlob; BinaryBlob = other_.BinaryBlob.CloneBlob(); }
        public override object Clone() { return new xwmResults(this); }
        public static implicit operator Byte[](xwmResults msg_) { return msg_.Serialize(); }
        /// <summary>
        /// The binary branch is written with fSendBinaryBlobSize set to false, as in most blob
        /// writes in this file, while the read side uses the same read(pb_, ref BinaryBlob) call
        /// whatever the flag.
        /// </summary>
        protected override void SerializeDerived() {
            write(BlobType);
            // This Text test must match the one in DeserializeDerived. If the writer sent a string
            // but the reader took the binary branch, every byte after BlobType would be misread.
            if (BlobType == kvKey.Text) write(StringBlob);
            else write(BinaryBlob, fSendBinaryBlobSize: false);
        }
        protected override void DeserializeDerived(PacketBuffer pb_) {
            read(pb_, ref BlobType);
            // BlobType is read before the branch because the value just taken from the buffer
            // picks which blob to read. For example, kvKey.Text leads to a string read, and
            // BinaryBlob is left untouched.
            if (BlobType == kvKey.Text) read(pb_, ref StringBlob);
            else read(pb_, ref BinaryBlob);
        }
    }
    /// <summary>
    /// Has the same BlobType-then-one-blob payload as xwmResults. As far as this payload goes, only
    /// the Print tag tells the two apart.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.Print)]
    public class xwmPrint : xWireMessageBase {
        public kvKey BlobType;
        public string StringBlob;
        public byte[] BinaryBlob;
        public xwmPrint() { }
        protected xwmPrint(xwmPrint other_) : base(other_) { BlobType = other_.BlobType; StringBlob = other_.StringBlob; BinaryBlob = other_.BinaryBlob.CloneBlob(); }
        public override object Clone() { return new xwmPrint(this); }
        public static implicit operator Byte[](xwmPrint msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() {
            write(BlobType);
            if (BlobType == kvKey.Text) write(StringBlob);
            else write(BinaryBlob, fSendBinaryBlobSize: false);
        }
        protected override void DeserializeDerived(PacketBuffer pb_) {
            read(pb_, ref BlobType);
            if (BlobType == kvKey.Text) read(pb_, ref StringBlob);
            else { read(pb_, ref BinaryBlob); }
        }
    }
    /// <summary>
    /// Upload uses the same BlobType-then-one-blob layout, so the Text test in both hooks must stay
    /// in step.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.Upload)]
    public class xwmUpload : xWireMessageBase {
        public kvKey BlobType;
        public string StringBlob;
        public byte[] BinaryBlob;
        public xwmUpload() { }
        protected xwmUpload(xwmUpload other_) : base(other_) { BlobType = other_.BlobType; StringBlob = other_.StringBlob; BinaryBlob = other_.BinaryBlob.CloneBlob(); }
        public override object Clone() { return new xwmUpload(this); }
        public static implicit operator Byte[](xwmUpload msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() {
            write(BlobType);
            if (BlobType == kvKey.Text) write(StringBlob);
            else write(BinaryBlob, fSendBinaryBlobSize: false);
        }
        protected override void DeserializeDerived(PacketBuffer pb_) {
            read(pb_, ref BlobType);
            if (BlobType == kvKey.Text) read(pb_, ref StringBlob);
            else read(pb_, ref BinaryBlob);
        }
    }
    /// <summary>
    /// The login payload is four fields in a fixed order: a bool, a string, a short and an int.
    /// fWantAck starts as true, so a sender that never sets it writes true.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.Login)]
    public class xwmLogin : xWireMessageBase {
        public bool fWantAck = true;
        public string SendingEntityName;
        public short HeartbeatInterval;
        public int FacilityUid;
        public xwmLogin() { }
        protected xwmLogin(xwmLogin other_) : base(other_) { fWantAck = other_.fWantAck; SendingEntityName = other_.SendingEntityName; HeartbeatInterval = other_.HeartbeatInterval; FacilityUid = other_.FacilityUid; }
        public override object Clone() { return new xwmLogin(this); }
        public static implicit operator Byte[](xwmLogin msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() {
            write(fWantAck);
            write(SendingEntityName);
            // HeartbeatInterval goes out as a short. Widening the field on one side only would
            // shift FacilityUid and everything after it on the reader's side.
            write(HeartbeatInterval);
            write(FacilityUid);
        }
        protected override void DeserializeDerived(PacketBuffer pb_) {
            read(pb_, ref fWantAck);
            read(pb_, ref SendingEntityName);
            read(pb_, ref HeartbeatInterval);
            read(pb_, ref FacilityUid);
        }
    }
    /// <summary>
    /// Carries only FacilityUid, the same int that ends xwmLogin's payload.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.Logout)]
    public class xwmLogout : xWireMessageBase {
        public int FacilityUid;
        public xwmLogout() { }
        protected xwmLogout(xwmLogout other_) : base(other_) { FacilityUid = other_.FacilityUid; }
        public override object Clone() { return new xwmLogout(this); }
        public static implicit operator Byte[](xwmLogout msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() { write(FacilityUid); }
        protected override void DeserializeDerived(PacketBuffer pb_) { read(pb_, ref FacilityUid); }
    }
    /// <summary>
    /// Field initializers give a new report StatusCode and ErrorCode of None and an empty, non-null
    /// StatusMessage. A report built without setting them still writes definite values.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.StatusReport)]
    public class xwmStatusReport : xWireMessageBase {
        public Guid RefMessageUid;
        public kvStatusCode StatusCode = kvStatusCode.None;
        public kvErrorCode ErrorCode = kvErrorCode.None;
        public string StatusMessage = string.Empty;
        public xwmStatusReport() { }
        /// <summary>
        /// Every field is a value type or an immutable string, so plain assignment is enough for an
        /// independent copy.
        /// </summary>
        protected xwmStatusReport(xwmStatusReport other_) : base(other_) {
            RefMessageUid = other_.RefMessageUid;
            StatusCode = other_.StatusCode;
            ErrorCode = other_.ErrorCode;
            StatusMessage = other_.StatusMessage;
        }
        public override object Clone() { return new xwmStatusReport(this); }
        public static implicit operator Byte[](xwmStatusReport msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() {
            write(RefMessageUid);
            write(StatusCode);
            write(ErrorCode);
            write(StatusMessage);
        }
        protected override void DeserializeDerived(PacketBuffer pb_) {
            read(pb_, ref RefMessageUid);
            read(pb_, ref StatusCode);
            read(pb_, ref ErrorCode);
            read(pb_, ref StatusMessage);
        }
    }
    /// <summary>
    /// Single-string payload. Version starts as an empty string rather than null.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.Version)]
    public class xwmVersion : xWireMessageBase {
        public string Version = string.Empty;
        public xwmVersion() { }
        protected xwmVersion(xwmVersion other_) : base(other_) { Version = other_.Version; }
        public override object Clone() { return new xwmVersion(this); }
        public static implicit operator Byte[](xwmVersion msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() { write(Version); }
        protected override void DeserializeDerived(PacketBuffer pb_) { read(pb_, ref Version); }
    }
    /// <summary>
    /// Two ints, RefLabId then Sid, come before the usual BlobType header. The reader must consume
    /// both before it can look at BlobType to pick the blob branch.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.OutboundOrders)]
    public class xwmOutboundOrder : xWireMessageBase {
        public int RefLabId;
        public int Sid;
        public kvKey BlobType;
        public string StringBlob;
        public byte[] BinaryBlob;
        public xwmOutboundOrder() { }
        protected xwmOutboundOrder(xwmOutboundOrder other_) : base(other_) {
            RefLabId = other_.RefLabId;
            Sid = other_.Sid;
            BlobType = other_.BlobType;
            StringBlob = other_.StringBlob;
            BinaryBlob = other_.BinaryBlob.CloneBlob();
        }
        public override object Clone() { return new xwmOutboundOrder(this); }
        public static implicit operator Byte[](xwmOutboundOrder msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() {
            write(RefLabId);
            write(Sid);
            write(BlobType);
            if (BlobType == kvKey.Text) write(StringBlob);
            else write(BinaryBlob, fSendBinaryBlobSize: false);
        }
        protected override void DeserializeDerived(PacketBuffer pb_) {
            read(pb_, ref RefLabId);
            read(pb_, ref Sid);
            read(pb_, ref BlobType);
            if (BlobType == kvKey.Text) read(pb_, ref StringBlob);
            else read(pb_, ref BinaryBlob);
        }
    }
    /// <summary>
    /// Results, Print, Upload, Order, ADT, Billing and Tunnel all have this same payload: BlobType,
    /// then StringBlob only for kvKey.Text, otherwise BinaryBlob.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.Order)]
    public class xwmOrder : xWireMessageBase {
        public kvKey BlobType;
        public string StringBlob;
        public byte[] BinaryBlob;
        public xwmOrder() { }
        protected xwmOrder(xwmOrder other_) : base(other_) {
            BlobType = other_.BlobType;
            StringBlob = other_.StringBlob;
            BinaryBlob = other_.BinaryBlob.CloneBlob();
        }
        public override object Clone() { return new xwmOrder(this); }
        public static implicit operator Byte[](xwmOrder msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() {
            write(BlobType);
            if (BlobType == kvKey.Text) write(StringBlob);
            else write(BinaryBlob, fSendBinaryBlobSize: false);
        }
        protected override void DeserializeDerived(PacketBuffer pb_) {
            read(pb_, ref BlobType);
            if (BlobType == kvKey.Text) read(pb_, ref StringBlob);
            else read(pb_, ref BinaryBlob);
        }
    }
    /// <summary>
    /// Same blob layout under the ADT tag. The copy constructor again copies BinaryBlob through
    /// CloneBlob and shares the string.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.ADT)]
    public class xwmADT : xWireMessageBase {
        public kvKey BlobType;
        public string StringBlob;
        public byte[] BinaryBlob;
        public xwmADT() { }
        protected xwmADT(xwmADT other_) : base(other_) { BlobType = other_.BlobType; StringBlob = other_.StringBlob; BinaryBlob = other_.BinaryBlob.CloneBlob(); }
        public override object Clone() { return new xwmADT(this); }
        public static implicit operator Byte[](xwmADT msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() {
            write(BlobType);
            if (BlobType == kvKey.Text) write(StringBlob);
            else write(BinaryBlob, fSendBinaryBlobSize: false);
        }
        protected override void DeserializeDerived(PacketBuffer pb_) {
            read(pb_, ref BlobType);
            if (BlobType == kvKey.Text) read(pb_, ref StringBlob);
            else read(pb_, ref BinaryBlob);
        }
    }
    /// <summary>
    /// Same blob layout under the Billing tag. The write and read branches test the same condition
    /// so the two sides stay aligned.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.Billing)]
    public class xwmBilling : xWireMessageBase {
        public kvKey BlobType;
        public string StringBlob;
        public byte[] BinaryBlob;
        public xwmBilling() { }
        protected xwmBilling(xwmBilling other_) : base(other_) { BlobType = other_.BlobType; StringBlob = other_.StringBlob; BinaryBlob = other_.BinaryBlob.CloneBlob(); }
        public override object Clone() { return new xwmBilling(this); }
        public static implicit operator Byte[](xwmBilling msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() {
            write(BlobType);
            if (BlobType == kvKey.Text) write(StringBlob);
            else write(BinaryBlob, fSendBinaryBlobSize: false);
        }
        protected override void DeserializeDerived(PacketBuffer pb_) {
            read(pb_, ref BlobType);
            if (BlobType == kvKey.Text) read(pb_, ref StringBlob);
            else read(pb_, ref BinaryBlob);
        }
    }
    /// <summary>
    /// Has no fields of its own, and both hooks are empty. Its serialized form is only what the
    /// base class writes, and the tag alone tells it apart.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.HeartBeat)]
    public class xwmHeartbeat : xWireMessageBase {
        public xwmHeartbeat() { }
        protected xwmHeartbeat(xwmHeartbeat other_) : base(other_) { }
        public override object Clone() { return new xwmHeartbeat(this); }
        public static implicit operator Byte[](xwmHeartbeat msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() { }
        protected override void DeserializeDerived(PacketBuffer pb_) { }
    }
    /// <summary>
    /// Serializes a list as a count header followed by each entry's four fields in order. The
    /// reader loops that many times and builds a new DeviceInfo for each entry. With an empty list,
    /// only the header is written and the read loop runs zero times.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.DeviceInfo)]
    public class xwmDeviceInfo : xWireMessageBase {
        public List<DeviceInfo> Devices = new List<DeviceInfo>();
        public xwmDeviceInfo() { }
        /// <summary>
        /// Copies each entry through DeviceInfo's copy constructor, so the clone holds its own
        /// entry objects instead of sharing the source's.
        /// </summary>
        protected xwmDeviceInfo(xwmDeviceInfo other_) : base(other_) { foreach (var item in other_.Devices) Devices.Add(new DeviceInfo(item)); }
        public override object Clone() { return new xwmDeviceInfo(this); }
        public static implicit operator Byte[](xwmDeviceInfo msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() {
            writeListHeader(Devices.Count);
            foreach (DeviceInfo entry in Devices) {
                write(entry.DeviceUid);
                write(entry.DeviceType);
                write(entry.DeviceName);
                write(entry.DeviceDesc);
            }
        }
        protected override void DeserializeDerived(PacketBuffer pb_) {
            // Entries are appended to Devices, which a new instance starts as an empty list.
            // Deserializing into an instance that already holds devices would keep the old entries
            // ahead of the new ones.
            int count = readListHeader(pb_);
            for (int i = 0; i < count; i++) {
                DeviceInfo entry = new DeviceInfo();
                // Reads go straight into the new entry's fields by ref, in the same order as the
                // four writes in SerializeDerived.
                read(pb_, ref entry.DeviceUid);
                read(pb_, ref entry.DeviceType);
                read(pb_, ref entry.DeviceName);
                read(pb_, ref entry.DeviceDesc);
                Devices.Add(entry);
            }
        }
    }
    /// <summary>
    /// Like xwmHeartbeat, this message has empty hooks and no payload of its own.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.InfoRequest)]
    public class xwmInfoRequest : xWireMessageBase {
        public xwmInfoRequest() { }
        protected xwmInfoRequest(xwmInfoRequest other_) : base(other_) { }
        public override object Clone() { return new xwmInfoRequest(this); }
        public static implicit operator Byte[](xwmInfoRequest msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() { }
        protected override void DeserializeDerived(PacketBuffer pb_) { }
    }
    /// <summary>
    /// Also has empty hooks and no fields, so only the base class's data and the tag go out.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.Email)]
    public class xwmEmail : xWireMessageBase {
        public xwmEmail() { }
        protected xwmEmail(xwmEmail other_) : base(other_) { }
        public override object Clone() { return new xwmEmail(this); }
        public static implicit operator Byte[](xwmEmail msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() { }
        protected override void DeserializeDerived(PacketBuffer pb_) { }
    }
    /// <summary>
    /// Has no BlobType switch: the document is always sent as BinaryBlob, after the name, the two
    /// PhoneNumber members and the priority.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.Fax)]
    public class xwmFax : xWireMessageBase {
        public string DocumentName;
        /// <summary>
        /// PhoneNumber is created at construction so that DeserializeDerived can read into its
        /// members by ref without first creating it. Priority likewise starts at Normal.
        /// </summary>
        public PhoneNumberInfo PhoneNumber = new PhoneNumberInfo();
        public kvPriority Priority = kvPriority.Normal;
        public byte[] BinaryBlob;
        public xwmFax() { }
        /// <summary>
        /// Builds a new PhoneNumberInfo from the source's, so the clone's phone data is a separate
        /// object from the original's.
        /// </summary>
        protected xwmFax(xwmFax other_) : base(other_) { DocumentName = other_.DocumentName; PhoneNumber = new PhoneNumberInfo(other_.PhoneNumber); Priority = other_.Priority; BinaryBlob = other_.BinaryBlob.CloneBlob(); }
        public override object Clone() { return new xwmFax(this); }
        public static implicit operator Byte[](xwmFax msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() {
            write(DocumentName);
            write(PhoneNumber.PhoneType);
            write(PhoneNumber.PhoneNumber);
            write(Priority);
            write(BinaryBlob, fSendBinaryBlobSize: false);
        }
        protected override void DeserializeDerived(PacketBuffer pb_) {
            read(pb_, ref DocumentName);
            // Reads straight into PhoneNumber's members, relying on the field initializer, and
            // mirrors the PhoneType-then-PhoneNumber write order.
            read(pb_, ref PhoneNumber.PhoneType);
            read(pb_, ref PhoneNumber.PhoneNumber);
            read(pb_, ref Priority);
            read(pb_, ref BinaryBlob);
        }
    }
    #endregion xWireMessages...

    #region xPortal...
    /// <summary>
    /// A RefMessageUid followed by a counted list of licenses. Only clientUid and clientExpDate of
    /// each entry are written and read.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.xPortalLicense)]
    public class xwmLicense : xWireMessageBase {
        public Guid RefMessageUid;
        public List<LicenseInfo> Licenses = new List<LicenseInfo>();
        public xwmLicense() { }
        /// <summary>
        /// Clones each LicenseInfo through its own Clone and casts the result back, giving the copy
        /// separate entries.
        /// </summary>
        protected xwmLicense(xwmLicense other_) : base(other_) { RefMessageUid = other_.RefMessageUid; foreach (var item in other_.Licenses) Licenses.Add((LicenseInfo) item.Clone()); }
        public override object Clone() { return new xwmLicense(this); }
        public static implicit operator Byte[](xwmLicense msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() {
            write(RefMessageUid);
            writeListHeader(Licenses.Count);
            for (int i = 0; i < Licenses.Count; i++) {
                LicenseInfo entry = Licenses[i];
                write(entry.clientUid);
                write(entry.clientExpDate);
            }
        }
        protected override void DeserializeDerived(PacketBuffer pb_) {
            read(pb_, ref RefMessageUid);
            // The count is read after RefMessageUid, matching the write order. Entries are
            // appended to Licenses, as in xwmDeviceInfo.
            int count = readListHeader(pb_);
            for (int i = 0; i < count; i++) {
                LicenseInfo entry = new LicenseInfo();
                read(pb_, ref entry.clientUid);
                read(pb_, ref entry.clientExpDate);
                Licenses.Add(entry);
            }
        }
    }
    /// <summary>
    /// clientExpDate travels as a string rather than a DateTime, between clientUid and StatusCode.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.xPortalLicenseResponse)]
    public class xwmLicenseResponse : xWireMessageBase {
        public Guid clientUid;
        public string clientExpDate;
        public kvStatusCode StatusCode;
        /// <summary>
        /// A new response starts with clientExpDate set to DateTime.MinValue formatted as
        /// yyyy/MM/dd. For example, this gives 0001/01/01 when the current culture's date separator
        /// is a slash, because '/' in a custom format is replaced by that separator.
        /// </summary>
        public xwmLicenseResponse() { DateTime dt = DateTime.MinValue; clientExpDate = dt.ToString("yyyy/MM/dd"); }
        protected xwmLicenseResponse(xwmLicenseResponse other_) : base(other_) { DateTime dt = DateTime.MinValue; clientExpDate = dt.ToString("yyyy/MM/dd"); clientUid = other_.clientUid; clientExpDate = other_.clientExpDate; StatusCode = other_.StatusCode;}
        public override object Clone() { return new xwmLicenseResponse(this); }
        public static implicit operator Byte[](xwmLicenseResponse msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() {
            write(clientUid);
            write(clientExpDate);
            write(StatusCode);
        }
        protected override void DeserializeDerived(PacketBuffer pb_) {
            read(pb_, ref clientUid);
            read(pb_, ref clientExpDate);
            read(pb_, ref StatusCode);
        }
    }
    /// <summary>
    /// Two Guids, RefMessageUid then ClientUid, come before the standard BlobType header. Both must
    /// be read before the blob branch can be chosen.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.xPortalOrder)]
    public class xwmPortalOrder : xWireMessageBase {
        public Guid RefMessageUid;
        public Guid ClientUid;
        public kvKey BlobType;
        public string StringBlob;
        public byte[] BinaryBlob;
        public xwmPortalOrder() { }
        protected xwmPortalOrder(xwmPortalOrder other_) : base(other_) {
            RefMessageUid = other_.RefMessageUid;
            ClientUid = other_.ClientUid;
            BlobType = other_.BlobType;
            StringBlob = other_.StringBlob;
            BinaryBlob = other_.BinaryBlob.CloneBlob();
        }
        public override object Clone() { return new xwmPortalOrder(this); }
        public static implicit operator Byte[](xwmPortalOrder msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() {
            write(RefMessageUid);
            write(ClientUid);
            write(BlobType);
            if (BlobType == kvKey.Text) write(StringBlob);
            else write(BinaryBlob, fSendBinaryBlobSize: false);
        }
        protected override void DeserializeDerived(PacketBuffer pb_) {
            read(pb_, ref RefMessageUid);
            read(pb_, ref ClientUid);
            read(pb_, ref BlobType);
            if (BlobType == kvKey.Text) read(pb_, ref StringBlob);
            else read(pb_, ref BinaryBlob);
        }
    }
    /// <summary>
    /// Adds a third case to the blob layout: when BlobType equals default(kvKey), nothing follows
    /// it.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.xPortalResults)]
    public class xwmPortalResults : xWireMessageBase {
        public Guid RefMessageUid;
        public Guid ClientUid;
        public kvStatusCode StatusCode;
        public kvKey BlobType;
        public string StringBlob;
        public byte[] BinaryBlob;
        public xwmPortalResults() { }
        protected xwmPortalResults(xwmPortalResults other_) : base(other_) {
            RefMessageUid = other_.RefMessageUid;
            ClientUid = other_.ClientUid;
            StatusCode = other_.StatusCode;
            BlobType = other_.BlobType;
            StringBlob = other_.StringBlob;
            BinaryBlob = other_.BinaryBlob.CloneBlob();
        }
        public override object Clone() { return new xwmPortalResults(this); }
        public static implicit operator Byte[](xwmPortalResults msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() {
            write(RefMessageUid);
            write(ClientUid);
            write(StatusCode);
            write(BlobType);
            // Returns before any blob when BlobType is the enum's default, so such a message ends
            // after its four header fields. DeserializeDerived makes the same check at the same
            // point, and both must change together.
            if (BlobType == default(kvKey)) return;
            if (BlobType == kvKey.Text) write(StringBlob);
            else write(BinaryBlob, fSendBinaryBlobSize: false);
        }
        protected override void DeserializeDerived(PacketBuffer pb_) {
            read(pb_, ref RefMessageUid);
            read(pb_, ref ClientUid);
            read(pb_, ref StatusCode);
            read(pb_, ref BlobType);
            // Mirrors the early return in SerializeDerived. When it is taken, StringBlob and
            // BinaryBlob keep whatever this instance already held.
            if (BlobType == default(kvKey)) return;
            if (BlobType == kvKey.Text) read(pb_, ref StringBlob);
            else read(pb_, ref BinaryBlob);
        }
    }
    /// <summary>
    /// The field named status holds a kvErrorCode, not a kvStatusCode. It is written between the
    /// ClientId and description strings.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.WebAckNak)]
    public class xwmWebAckNak : xWireMessageBase {
        public string ClientId;
        public kvErrorCode status;
        public string description;
        public xwmWebAckNak() { }
        protected xwmWebAckNak(xwmWebAckNak other_) : base(other_) { ClientId = other_.ClientId; status = other_.status; description = other_.description; }
        public override object Clone() { return new xwmWebAckNak(this); }
        public static implicit operator Byte[](xwmWebAckNak msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() {
            write(ClientId);
            write(status);
            write(description);
        }
        protected override void DeserializeDerived(PacketBuffer pb_) {
            read(pb_, ref ClientId);
            read(pb_, ref status);
            read(pb_, ref description);
        }
    }    
    /// <summary>
    /// A shorter login: fWantAck, ClientId and HeartbeatInterval in that order, with no
    /// FacilityUid. fWantAck again defaults to true.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.WebLogin)]
    public class xwmWebLogin : xWireMessageBase {
        public bool fWantAck = true;
        public string ClientId;
        public short HeartbeatInterval;
        public xwmWebLogin() { }
        protected xwmWebLogin(xwmWebLogin other_) : base(other_) { fWantAck = other_.fWantAck; ClientId = other_.ClientId; HeartbeatInterval = other_.HeartbeatInterval; }
        public override object Clone() { return new xwmWebLogin(this); }
        public static implicit operator Byte[](xwmWebLogin msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() {
            write(fWantAck);
            write(ClientId);
            write(HeartbeatInterval);
        }
        protected override void DeserializeDerived(PacketBuffer pb_) {
            read(pb_, ref fWantAck);
            read(pb_, ref ClientId);
            read(pb_, ref HeartbeatInterval);
        }
    }
    /// <summary>
    /// Payload is the ClientId string followed by the SampleId int, read back in that order.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.WebOrderAvailable)]
    public class xwmOrderAvailable : xWireMessageBase {
        public string ClientId;
        public int SampleId;
        public xwmOrderAvailable() { }
        protected xwmOrderAvailable(xwmOrderAvailable other_) : base(other_) { ClientId = other_.ClientId; SampleId = other_.SampleId; }
        public override object Clone() { return new xwmOrderAvailable(this); }
        public static implicit operator Byte[](xwmOrderAvailable msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() {
            write(ClientId);
            write(SampleId);
        }
        protected override void DeserializeDerived(PacketBuffer pb_) {
            read(pb_, ref ClientId);
            read(pb_, ref SampleId);
        }
    }
    #endregion xPortal...
    #region QueryServer3 (QS3)...
    /// <summary>
    /// BinaryBlob starts as an empty array rather than null and is always written, with no BlobType
    /// switch, after the lock fields.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.QueryServerRequest)]
    public class xwmQueryServerRequest : xWireMessageBase {
        public Guid RefMessageUid;
        public kvQueryType QueryType;
        public string DbName;
        public string QueryString;
        public int LockRecNo;
        public int LockType;
        public string LockRecId;
        public Byte[] BinaryBlob = new byte[0];
        public xwmQueryServerRequest() { }
        protected xwmQueryServerRequest(xwmQueryServerRequest other_) : base(other_) {
            RefMessageUid = other_.RefMessageUid;
            QueryType = other_.QueryType;
            DbName = other_.DbName;
            QueryString = other_.QueryString;
            LockRecNo = other_.LockRecNo;
            LockRecId = other_.LockRecId;
            LockType = other_.LockType;
            BinaryBlob = other_.BinaryBlob.CloneBlob();
        }
        public override object Clone() { return new xwmQueryServerRequest(this); }
        public static implicit operator Byte[](xwmQueryServerRequest msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() {
            write(RefMessageUid);
            write(QueryType);
            write(DbName);
            write(QueryString);
            // The wire order is LockRecNo, LockRecId, LockType, which differs from the order the
            // fields are declared in. DeserializeDerived follows the wire order, so any reordering
            // must be made on both sides.
            write(LockRecNo);
            write(LockRecId);
            write(LockType);
            write(BinaryBlob, fSendBinaryBlobSize: false);
        }
        protected override void DeserializeDerived(PacketBuffer pb_) {
            read(pb_, ref RefMessageUid);
            read(pb_, ref QueryType);
            read(pb_, ref DbName);
            read(pb_, ref QueryString);
            read(pb_, ref LockRecNo);
            read(pb_, ref LockRecId);
            read(pb_, ref LockType);
            read(pb_, ref BinaryBlob);
        }
    }
    /// <summary>
    /// Starts with the same RefMessageUid and QueryType as the request, then ErrorCode and the
    /// binary result.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.QueryServerResponse)]
    public class xwmQueryServerResponse : xWireMessageBase {
        public Guid RefMessageUid;
        public kvQueryType QueryType;
        public kvErrorCode ErrorCode;
        public Byte[] BinaryBlob;
        public xwmQueryServerResponse() { }
        protected xwmQueryServerResponse(xwmQueryServerResponse other_) : base(other_) {
            RefMessageUid = other_.RefMessageUid;
            QueryType = other_.QueryType;
            ErrorCode = other_.ErrorCode;
            BinaryBlob = other_.BinaryBlob.CloneBlob();
        }
        public override object Clone() { return new xwmQueryServerResponse(this); }
        public static implicit operator Byte[](xwmQueryServerResponse msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() {
            write(RefMessageUid);
            write(QueryType);
            write(ErrorCode);
            // This is the only write in the file that passes fSendBinaryBlobSize: true. The
            // matching read at the end of DeserializeDerived is the same read(pb_, ref BinaryBlob)
            // call the other types use.
            write(BinaryBlob, fSendBinaryBlobSize: true);
        }
        protected override void DeserializeDerived(PacketBuffer pb_) {
            read(pb_, ref RefMessageUid);
            read(pb_, ref QueryType);
            read(pb_, ref ErrorCode);
            read(pb_, ref BinaryBlob);
        }
    }
    #endregion QueryServer3 (QS3)...
    #region RPC4...
    /// <summary>
    /// Derives from xRpcMessageBase, whose hooks run first, so the base's fields come before
    /// RequestCode on the wire.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.RpcRequest)]
    public class xwmRpcRequest : xRpcMessageBase {
        public kvRequestCode RequestCode;
        public xwmRpcRequest() : base() { }
        /// <summary>
        /// Builds a request with its code in one step. The parameterless constructor leaves
        /// RequestCode at its default.
        /// </summary>
        public xwmRpcRequest(kvRequestCode request_) { RequestCode = request_; }
        protected xwmRpcRequest(xwmRpcRequest other_) : base(other_) { RequestCode = other_.RequestCode; }
        public override object Clone() { return new xwmRpcRequest(this); }
        public static implicit operator Byte[](xwmRpcRequest msg_) { return msg_.Serialize(); }
        /// <summary>
        /// base.SerializeDerived must stay ahead of write(RequestCode), and DeserializeDerived
        /// keeps the same order. Otherwise each side would read the base fields and the code from
        /// the other's positions.
        /// </summary>
        protected override void SerializeDerived() { base.SerializeDerived(); write(RequestCode); }
        protected override void DeserializeDerived(PacketBuffer pb_) { base.DeserializeDerived(pb_); read(pb_, ref RequestCode); }
    }
    /// <summary>
    /// Adds no fields of its own. StatusCode and ErrorCode, set by the second constructor, are
    /// inherited members, and both hooks only call the base.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.RpcResponse)]
    public class xwmRpcResponse : xRpcMessageBase {
        public xwmRpcResponse() : base() { }
        /// <summary>
        /// error_ defaults to kvErrorCode.None, so new xwmRpcResponse(status) is enough for a
        /// response with no error.
        /// </summary>
        public xwmRpcResponse(kvStatusCode status_, kvErrorCode error_ = kvErrorCode.None) { StatusCode = status_; ErrorCode = error_; }
        protected xwmRpcResponse(xwmRpcResponse other_) : base(other_) { }
        public override object Clone() { return new xwmRpcResponse(this); }
        public static implicit operator Byte[](xwmRpcResponse msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() { base.SerializeDerived(); }
        protected override void DeserializeDerived(PacketBuffer pb_) { base.DeserializeDerived(pb_); }
    }
    /// <summary>
    /// Same BlobType-then-one-blob payload as xwmResults, under the Tunnel tag. Unlike the two RPC
    /// types above, it derives from xWireMessageBase.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.Tunnel)]
    public class xwmTunnel : xWireMessageBase {
        public kvKey BlobType;
        public string StringBlob;
        public byte[] BinaryBlob;
        public xwmTunnel() { }
        protected xwmTunnel(xwmTunnel other_) : base(other_) { BlobType = other_.BlobType; StringBlob = other_.StringBlob; BinaryBlob = other_.BinaryBlob.CloneBlob(); }
        public override object Clone() { return new xwmTunnel(this); }
        public static implicit operator Byte[](xwmTunnel msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived() {
            write(BlobType);
            if (BlobType == kvKey.Text) write(StringBlob);
            else write(BinaryBlob, fSendBinaryBlobSize: false);
        }
        protected override void DeserializeDerived(PacketBuffer pb_) {
            read(pb_, ref BlobType);
            if (BlobType == kvKey.Text) read(pb_, ref StringBlob);
            else read(pb_, ref BinaryBlob);
        }
    }    
    #endregion RPC
}
