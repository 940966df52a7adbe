/*
 * Carries a portal initialization payload as a wire message: a client record with identity,
 * address, contact fields and license expiry, plus status and response codes and nine lists of
 * lookup entries. SerializeDerived writes the scalar fields and then each list as a count header
 * followed by each item's fields. DeserializeDerived reads that same sequence back and appends to
 * the lists. The byte stream holds no field names, so both methods must keep an identical order,
 * and a new field must go in at the same point in each. The copy constructor backs Clone, and the
 * implicit byte[] conversion calls the base type's Serialize.
 */
using System;
using System.Collections.Generic;

namespace prineTia.Framework
{
    [WireMessageTypeTag(kvMessageType.xPortalWebInit)]
    public class xwmWebPortalInit : xWireMessageBase
    {
        public xwmWebPortalInit() : base() { }
        /// <summary>
        /// Scalar fields are assigned directly, since Guid, DateTime and the enums are values and
        /// strings are immutable. The lists are not shared: the field initializers give this
        /// instance its own empty lists before this body runs. Each element is then added as the
        /// result of its own Clone, so adding to or removing from the copy's lists leaves the
        /// original's lists unchanged.
        /// </summary>
        protected xwmWebPortalInit(xwmWebPortalInit other_) :base(other_) {
            ClientUid = other_.ClientUid;
            ClientId = other_.ClientId;
            ClientName = other_.ClientName;
            ClientAddr1 = other_.ClientAddr1;
            ClientAddr2 = other_.ClientAddr2;
            ClientCity = other_.ClientCity;
            ClientState = other_.ClientState;
            ClientZip = other_.ClientZip;
            ClientPhone = other_.ClientPhone;
            ClientFax = other_.ClientFax;
            ClientEmail = other_.ClientEmail;
            LicenseExp = other_.LicenseExp;
            StatusCode = other_.StatusCode;
            ResponseCode = other_.ResponseCode;
            StatusDescription = other_.StatusDescription;
            foreach (var ti in other_.OrderableTests) OrderableTests.Add((TestInfo)ti.Clone());
            foreach (var ri in other_.Races) Races.Add((RaceInfo)ri.Clone());
            foreach (var bi in other_.BillingTypes) BillingTypes.Add((BillingInfo)bi.Clone());
            foreach (var ri in other_.Relationships) Relationships.Add((RelationshipInfo)ri.Clone());
            // Medications holds plain strings, which are immutable, so adding the same references
            // does not link the two messages.
            foreach (var m in other_.Medications) Medications.Add(m);
            foreach (var ii in other_.Icds) Icds.Add((IcdInfo)ii.Clone());
            foreach (var pi in other_.AuthorizedPhysicians) AuthorizedPhysicians.Add((PhysicianInfo)pi.Clone());
            foreach (var ui in other_.UserInfo) UserInfo.Add((UserInfo)ui.Clone());
            foreach (var rf in other_.RequiredFields) RequiredFields.Add((RequiredFieldsInfo)rf.Clone());
        }
        /// <summary>
        /// Returns object to match the base signature, so callers cast the result back to
        /// xwmWebPortalInit.
        /// </summary>
        public override object Clone() { return new xwmWebPortalInit(this); }

        // message payloadv

        public Guid ClientUid;
        /// <summary>
        /// String fields start as String.Empty rather than null, so a message filled in only partly
        /// still has a value in every string field when it is written.
        /// </summary>
        public String ClientId = String.Empty;
        public String ClientName = String.Empty;
        public String ClientAddr1 = String.Empty;
        public String ClientAddr2 = String.Empty;
        public String ClientCity = String.Empty;
        public String ClientState = String.Empty;
        public String ClientZip = String.Empty;
        public String ClientPhone = String.Empty;
        public String ClientFax = String.Empty;
        public String ClientEmail = String.Empty;
        /// <summary>
        /// If never set, LicenseExp stays default(DateTime), which is DateTime.MinValue, and
        /// ClientUid stays Guid.Empty.
        /// </summary>
        public DateTime LicenseExp;
        public kvStatusCode StatusCode;
        public kvCommandCode ResponseCode;
        public String StatusDescription = String.Empty;
        /// <summary>
        /// Every list is created here, and this runs before any constructor body. The copy
        /// constructor and DeserializeDerived therefore only call Add, and DeserializeDerived
        /// appends to whatever the lists already hold.
        /// </summary>
        public List<TestInfo> OrderableTests = new List<TestInfo>();
        public List<RaceInfo> Races = new List<RaceInfo>();
        public List<BillingInfo> BillingTypes = new List<BillingInfo>();
        public List<RelationshipInfo> Relationships = new List<RelationshipInfo>();
        public List<String> Medications = new List<string>();
        public List<IcdInfo> Icds = new List<IcdInfo>();
        public List<PhysicianInfo> AuthorizedPhysicians = new List<PhysicianInfo>();
        public List<UserInfo> UserInfo = new List<UserInfo>();
        public List<RequiredFieldsInfo> RequiredFields = new List<RequiredFieldsInfo>();

        /// <summary>
        /// Lets a message be passed wherever a byte[] is expected, and each conversion serializes
        /// the message again.
        /// </summary>
        public static implicit operator byte[](xwmWebPortalInit msg_) { return msg_.Serialize(); }

        /// <summary>
        /// The fifteen scalar fields come first, in a fixed order that DeserializeDerived mirrors.
        /// </summary>
        protected override void SerializeDerived() {
            write(ClientUid);
            write(ClientId);
            write(ClientName);
            write(ClientAddr1);
            write(ClientAddr2);
            write(ClientCity);
            write(ClientState);
            write(ClientZip);
            write(ClientPhone);
            write(ClientFax);
            write(ClientEmail);
            write(LicenseExp);
            write(StatusCode);
            write(ResponseCode);
            write(StatusDescription);

            // Each list is written as its Count and then the same fixed set of fields for every
            // item. For example, two tests followed by no races writes header 2, then ten values,
            // then header 0, then the billing header. An empty list still writes its header, so
            // the reader always finds one count per list.
            writeListHeader(OrderableTests.Count);
            for (int i = 0; i < OrderableTests.Count; i++) {
                TestInfo ti = OrderableTests[i];
                write(ti.orderCode);
                write(ti.orderName);
                write(ti.orderContainer);
                write(ti.orderInstructions);
                write(ti.orderOrder);
            }
            writeListHeader(Races.Count);
            for (int i = 0; i < Races.Count; i++) {
                RaceInfo r = Races[i];
                write(r.code);
                write(r.desc);
                write(r.type);
            }
            writeListHeader(BillingTypes.Count);
            for (int i = 0; i < BillingTypes.Count; i++) {
                BillingInfo b = BillingTypes[i];
                write(b.code);
                write(b.desc);
            }
            writeListHeader(Relationships.Count);
            for (int i = 0; i < Relationships.Count; i++) {
                RelationshipInfo r = Relationships[i];
                write(r.Id);
                write(r.Code);
                write(r.Description);
            }
            // Medications items are bare strings, so each one adds a single value after the
            // header.
            writeListHeader(Medications.Count);
            for (int i = 0; i < Medications.Count; i++) {
                write(Medications[i]);
            }
            writeListHeader(Icds.Count);
            for (int i = 0; i < Icds.Count; i++) {
                IcdInfo ii = Icds[i];
                write(ii.code);
                write(ii.desc);
            }

            // Physician entries carry six fields each, and the reading loop must consume exactly
            // these six in this order.
            writeListHeader(AuthorizedPhysicians.Count);
            for (int i = 0; i < AuthorizedPhysicians.Count; i++) {
                PhysicianInfo pi = AuthorizedPhysicians[i];
                write(pi.physicianId);
                write(pi.physicianCode);
                write(pi.physicianNPI);
                write(pi.physicianLastName);
                write(pi.physicianFirstName);
                write(pi.physicianMiddle);
            }

            // User entries write six fields in the order Uid, code, first name, last name, login,
            // password, matching the reading loop.
            writeListHeader(UserInfo.Count);
            for (int i = 0; i < UserInfo.Count; i++) {
                UserInfo ui = UserInfo[i];
                write(ui.Uid);
                write(ui.userCode);
                write(ui.userFname);
                write(ui.userLname);
                write(ui.userLogin);
                write(ui.userPassword);
            }

            // RequiredFields is the last list written, so it is also the last one
            // DeserializeDerived reads.
            writeListHeader(RequiredFields.Count);
            for (int i = 0; i < RequiredFields.Count; i++) {
                RequiredFieldsInfo rfi = RequiredFields[i];
                write(rfi.ftag);
                write(rfi.fdefault);
                write(rfi.frequired);
            }
        }

        /// <summary>
        /// Reads the fields in exactly the order SerializeDerived wrote them. A single missing,
        /// extra or reordered read would shift every later value onto the wrong field. Each read
        /// fills its field by ref.
        /// </summary>
        protected override void DeserializeDerived(PacketBuffer pb_) {
            read(pb_, ref ClientUid);
            read(pb_, ref ClientId);
            read(pb_, ref ClientName);
            read(pb_, ref ClientAddr1);
            read(pb_, ref ClientAddr2);
            read(pb_, ref ClientCity);
            read(pb_, ref ClientState);
            read(pb_, ref ClientZip);
            read(pb_, ref ClientPhone);
            read(pb_, ref ClientFax);
            read(pb_, ref ClientEmail);
            read(pb_, ref LicenseExp);
            read(pb_, ref StatusCode);
            read(pb_, ref ResponseCode);
            read(pb_, ref StatusDescription);

            // The variable c is reused for each list's count. A count of zero skips the loop and
            // leaves that list as it was.
            int c = readListHeader(pb_);
            for(int i=0;i<c;i++) {
                // A fresh TestInfo per iteration keeps each list entry a separate object rather
                // than one instance overwritten repeatedly.
                TestInfo ti = new TestInfo();
                read(pb_,ref ti.orderCode);
                read(pb_, ref ti.orderName);
                read(pb_, ref ti.orderContainer);
                read(pb_, ref ti.orderInstructions);
                read(pb_, ref ti.orderOrder);
                OrderableTests.Add(ti);
            }
            c = readListHeader(pb_);
            for (int i = 0; i < c; i++) {
                RaceInfo ri = new RaceInfo();
                read(pb_, ref ri.code);
                read(pb_, ref ri.desc);
                read(pb_, ref ri.type);
                Races.Add(ri);
            }
            c = readListHeader(pb_);
            for (int i = 0; i < c; i++) {
                BillingInfo bi = new BillingInfo();
                read(pb_, ref bi.code);
                read(pb_, ref bi.desc);
                BillingTypes.Add(bi);
            }
            c = readListHeader(pb_);
            for (int i = 0; i < c; i++) {
                RelationshipInfo ri = new RelationshipInfo();
                read(pb_, ref ri.Id);
                read(pb_, ref ri.Code);
                read(pb_, ref ri.Description);
                Relationships.Add(ri);
            }
            c = readListHeader(pb_);
            for (int i = 0; i < c; i++) {
                // med is given a starting value before it is passed by ref, and a new local is
                // used for each item.
                String med = String.Empty;
                read(pb_, ref med);
                Medications.Add(med);
            }
            c = readListHeader(pb_);
            for (int i = 0; i < c; i++) {
                IcdInfo ii = new IcdInfo();
                read(pb_, ref ii.code);
                read(pb_, ref ii.desc);
                Icds.Add(ii);
            }
            c = readListHeader(pb_);
            for (int i = 0; i < c; i++) {
                // Reads the same six physician fields in the order they were written before adding
                // the entry.
                PhysicianInfo pi = new PhysicianInfo();
                read(pb_, ref pi.physicianId);
                read(pb_, ref pi.physicianCode);
                read(pb_, ref pi.physicianNPI);
                read(pb_, ref pi.physicianLastName);
                read(pb_, ref pi.physicianFirstName);
                read(pb_, ref pi.physicianMiddle);
                AuthorizedPhysicians.Add(pi);
            }

            c = readListHeader(pb_);
            for (int i = 0; i < c; i++) {
                // A new UserInfo is built per entry, and its six fields are read in the same order
                // the serializer wrote them.
                UserInfo ui = new UserInfo();
                read(pb_, ref ui.Uid);
                read(pb_, ref ui.userCode);
                read(pb_, ref ui.userFname);
                read(pb_, ref ui.userLname);
                read(pb_, ref ui.userLogin);
                read(pb_, ref ui.userPassword);
                UserInfo.Add(ui);
            }

            // The final list. After it, this method has consumed everything SerializeDerived wrote
            // for this message type.
            c = readListHeader(pb_);
            for (int i = 0; i < c; i++) {
                RequiredFieldsInfo rfi = new RequiredFieldsInfo();
                read(pb_, ref rfi.ftag);
                read(pb_, ref rfi.fdefault);
                read(pb_, ref rfi.frequired);
                RequiredFields.Add(rfi);
            }
        }
    }


    
}
