/*
 * Carries a status reply along with nine lookup lists: orderable tests, races, billing types,
 * relationships, medications, ICD entries, authorized physicians, users and required fields. Clone
 * builds a deep copy through the protected copy constructor. SerializeDerived writes the client
 * id, the two codes and the description, then each list as a count header followed by every item's
 * fields. DeserializeDerived reads the same values back in the same order and appends them to the
 * lists. The write order and the read order must match field for field, or every value after the
 * first mismatch is read into the wrong member.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using prineTia.Framework;

namespace prineTia.Framework
{
    /// <summary>
    /// The attribute tags this class with the InfoResponse message type value.
    /// </summary>
    [WireMessageTypeTag(kvMessageType.InfoResponse)]
    public class xwmInfoResponse : xWireMessageBase
    {
        public Guid ClientUid;
        /// <summary>
        /// Both codes start at None and the description starts empty, so an instance that is never
        /// filled still has defined values to write.
        /// </summary>
        public kvStatusCode StatusCode = kvStatusCode.None;
        public kvCommandCode ResponseCode = kvCommandCode.None;
        public string StatusDescription = string.Empty;
        /// <summary>
        /// Every list starts empty rather than null, so SerializeDerived can write a zero-count
        /// header for a list nobody filled. DeserializeDerived only appends, so it should run on a
        /// fresh instance, or the read items are added after the old ones.
        /// </summary>
        public List<TestInfo> OrderableTests = new List<TestInfo>();
        public List<RaceInfo> Races = new List<RaceInfo>();
        public List<BillingInfo> BillingType = new List<BillingInfo>();
        public List<string> Relationships = new List<string>();
        public List<string> medications = new List<string>();
        public List<IcdInfo> Icd = new List<IcdInfo>();
        public List<PhysicianInfo> AuthorizedPhysicians = new List<PhysicianInfo>();
        public List<UserInfo> userInfo = new List<UserInfo>();
        public List<RequiredFieldsInfo> requiredFields = new List<RequiredFieldsInfo>();

        public xwmInfoResponse() : base() { }
        /// <summary>
        /// The scalar fields are assigned directly, and other_ is also passed to the base copy
        /// constructor. Items in the object lists are copied with their own Clone, so the new
        /// message shares no item objects with other_ and editing one does not change the other.
        /// </summary>
        protected xwmInfoResponse(xwmInfoResponse other_) : base(other_)
        {
            ClientUid = other_.ClientUid;
            StatusCode = other_.StatusCode;
            ResponseCode = other_.ResponseCode;
            StatusDescription = other_.StatusDescription;

            foreach (TestInfo test in other_.OrderableTests)
                OrderableTests.Add((TestInfo)test.Clone());

            foreach (RaceInfo race in other_.Races)
                Races.Add((RaceInfo)race.Clone());

            foreach (BillingInfo item in other_.BillingType)
                BillingType.Add((BillingInfo)item.Clone());

            // Strings are immutable, so adding the same references gives the same independence
            // that Clone gives the object items.
            foreach (string item in other_.Relationships)
                Relationships.Add(item);

            foreach (string item in other_.medications)
                medications.Add(item);

            foreach (IcdInfo item in other_.Icd)
                Icd.Add((IcdInfo)item.Clone());

            foreach (PhysicianInfo item in other_.AuthorizedPhysicians)
                AuthorizedPhysicians.Add((PhysicianInfo)item.Clone());

            foreach (UserInfo user in other_.userInfo) 
                userInfo.Add((UserInfo)user.Clone());

            foreach (RequiredFieldsInfo item in other_.requiredFields)
                requiredFields.Add((RequiredFieldsInfo)item.Clone());

        }
        /// <summary>
        /// Callers get an object back and must cast it to xwmInfoResponse.
        /// </summary>
        public override object Clone() { return new xwmInfoResponse(this); }
        /// <summary>
        /// Lets a message be passed where a byte array is expected by returning Serialize(). A null
        /// msg_ throws NullReferenceException, because Serialize is called on it.
        /// </summary>
        public static implicit operator byte[](xwmInfoResponse msg_) { return msg_.Serialize(); }
        protected override void SerializeDerived()
        {
            // These four scalars go first and are read back first in DeserializeDerived.
            write(ClientUid);
            write(StatusCode);
            write(ResponseCode);
            write(StatusDescription);
            // Each list is written as its count followed by the fields of each item. For example,
            // two tests produce a header of 2 followed by ten field writes, five for each test.
            writeListHeader(OrderableTests.Count);
            for (int i = 0; i < OrderableTests.Count; i++)
            {
                TestInfo orderableTests = OrderableTests[i];
                // These five test fields must stay in the same order as the reads in
                // DeserializeDerived.
                write(orderableTests.orderCode);
                write(orderableTests.orderName);
                write(orderableTests.orderContainer);
                write(orderableTests.orderInstructions);
                write(orderableTests.orderOrder);
            }
            writeListHeader(Races.Count);
            for (int i = 0; i < Races.Count; i++)
            {
                RaceInfo race = Races[i];
                write(race.code);
                write(race.desc);
                write(race.type);
            }
            writeListHeader(BillingType.Count);
            for (int i = 0; i < BillingType.Count; i++)
            {
                BillingInfo billing = BillingType[i];
                write(billing.code);
                write(billing.desc);
            }
            // The two string lists write one value per item after their header.
            writeListHeader(Relationships.Count);
            for (int i = 0; i < Relationships.Count; i++)
            {
                write(Relationships[i]);
            }
            writeListHeader(medications.Count);
            for (int i = 0; i < medications.Count; i++)
            {
                write(medications[i]);
            }
            writeListHeader(Icd.Count);
            for (int i = 0; i < Icd.Count; i++)
            {
                IcdInfo icd = Icd[i];
                write(icd.code);
                write(icd.desc);
            }
            // Each physician writes six fields, in the same order that DeserializeDerived reads
            // them.
            writeListHeader(AuthorizedPhysicians.Count);  
            for (int i = 0; i < AuthorizedPhysicians.Count; i++)
            {
                PhysicianInfo pinfo = AuthorizedPhysicians[i];
                write(pinfo.physicianId);
                write(pinfo.physicianCode);
                write(pinfo.physicianNPI);
                write(pinfo.physicianLastName);
                write(pinfo.physicianFirstName);
                write(pinfo.physicianMiddle);
            }
            writeListHeader(userInfo.Count);
            for (int i = 0; i < userInfo.Count; i++)
            {
                UserInfo user = userInfo[i];
                write(user.Uid);
                write(user.userCode);
                write(user.userFname);
                write(user.userLname);
                write(user.userLogin);
                write(user.userPassword);
            }
            // Required fields are the last list written. A new list has to be added at the same
            // position here and in DeserializeDerived.
            writeListHeader(requiredFields.Count);
            for (int i = 0; i < requiredFields.Count; i++)
            {
                RequiredFieldsInfo field = requiredFields[i];
                write(field.ftag);
                write(field.fdefault);
                write(field.frequired);
            }       

        }
        /// <summary>
        /// The reader expects the exact layout that SerializeDerived produces: four scalars, then
        /// nine lists in the same order, each made of a count and then that many items.
        /// </summary>
        protected override void DeserializeDerived(PacketBuffer pb_)
        {
            read(pb_, ref ClientUid);
            read(pb_, ref StatusCode);
            read(pb_, ref ResponseCode);
            read(pb_, ref StatusDescription);
            // numOrderableTests is reused as the item count for every list that follows, not only
            // for the tests.
            int numOrderableTests = readListHeader(pb_);
            for(int i = 0; i < numOrderableTests; i++)
            {
                // A new item is made for each loop pass, and its fields are filled by ref before
                // it is added, so no two list entries share one object.
                TestInfo test = new TestInfo();
                read(pb_, ref test.orderCode);
                read(pb_, ref test.orderName);
                read(pb_, ref test.orderContainer);
                read(pb_, ref test.orderInstructions);
                read(pb_, ref test.orderOrder);
                OrderableTests.Add(test);
            }
            numOrderableTests = readListHeader(pb_);
            for (int i = 0; i < numOrderableTests; i++)
            {
                RaceInfo race = new RaceInfo();
                read(pb_, ref race.code);
                read(pb_, ref race.desc);
                read(pb_, ref race.type);
                Races.Add(race);
            }
            numOrderableTests = readListHeader(pb_);
            for (int i = 0; i < numOrderableTests; i++)
            {
                BillingInfo inf = new BillingInfo();
                read(pb_, ref inf.code);
                read(pb_, ref inf.desc);
                BillingType.Add(inf);
            }
            numOrderableTests = readListHeader(pb_);
            for (int i = 0; i < numOrderableTests; i++)
            {
                // The local starts as an empty string before being filled by ref. It is created
                // fresh inside the loop for each entry.
                string inf = string.Empty;
                read(pb_, ref inf);
                Relationships.Add(inf);
            }
            numOrderableTests = readListHeader(pb_);
            for (int i = 0; i < numOrderableTests; i++)
            {
                string inf = string.Empty;
                read(pb_, ref inf);
                medications.Add(inf);
            }
            numOrderableTests = readListHeader(pb_);
            for (int i = 0; i < numOrderableTests; i++)
            {
                IcdInfo icd = new IcdInfo();
                read(pb_, ref icd.code);
                read(pb_, ref icd.desc);
                Icd.Add(icd);
            }
            numOrderableTests = readListHeader(pb_);
            for (int i = 0; i < numOrderableTests; i++)
            {
                PhysicianInfo info = new PhysicianInfo();
                read(pb_, ref info.physicianId);
                read(pb_, ref info.physicianCode);
                read(pb_, ref info.physicianNPI);
                read(pb_, ref info.physicianLastName);
                read(pb_, ref info.physicianFirstName);
                read(pb_, ref info.physicianMiddle);
                
                AuthorizedPhysicians.Add(info);
            }
            numOrderableTests = readListHeader(pb_);
            for (int i = 0; i < numOrderableTests; i++)
            {
                UserInfo userinfo = new UserInfo();
                read(pb_, ref userinfo.Uid);
                read(pb_, ref userinfo.userCode);
                read(pb_, ref userinfo.userFname);
                read(pb_, ref userinfo.userLname);
                read(pb_, ref userinfo.userLogin);
                read(pb_, ref userinfo.userPassword);
                userInfo.Add(userinfo);
            }
            // Required fields are read last, matching their place at the end of SerializeDerived.
            numOrderableTests = readListHeader(pb_);
            for (int i = 0; i < numOrderableTests; i++)
            {
                RequiredFieldsInfo info = new RequiredFieldsInfo();
                read(pb_, ref info.ftag);
                read(pb_, ref info.fdefault);
                read(pb_, ref info.frequired);
                requiredFields.Add(info);
            }

        }
    }
}
