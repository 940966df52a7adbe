/*
 * The P record (patient information) of ASTM E1394 and the orders (O) under it. f36x_PatientType is
 * a field past the 35 of the standard, written only when set: the eAstmPatientType code ("00" a
 * patient, "10"-"12" controls, ...).
 */
using System;
using System.Collections.Generic;

namespace prineTia.Framework;

public class xAstmPatient : xAstmRecordBase
{
    /// <summary>
    /// The sequence number starts at 1 and is replaced by the one read from the record.
    /// </summary>
    public int f02_SequenceNr = 1;
    public string f03_PracticeId = string.Empty;
    public string f04_LabId = string.Empty;
    public string f05_SSN = string.Empty;
    public xAstmPatientInfo f06_Patient;
    public string f07_MothersMaidenName = string.Empty;
    public DateTime f08_DOB;
    public string f09_Sex = string.Empty;
    public List<xAstmPhysicianInfo> f14_Physicians = new List<xAstmPhysicianInfo>();
    public string f15_VisitId = string.Empty;
    public string f26_Location = string.Empty;
    public string f35_DoseCat = string.Empty;
    public string f36x_PatientType = string.Empty;

    /// <summary>
    /// The format used only when writing the date of birth; reading field 8 does not use it.
    /// </summary>
    public string FormatDateTime_f08 = c_DateTimeFormat;

    public List<xAstmOrder> Orders = new List<xAstmOrder>();

    public xAstmPatient(xAstmStorage storage_) : base(storage_)
    {
        f06_Patient = new xAstmPatientInfo(storage_);
    }

    public PacketBuffer Serialize(PacketBuffer pb_)
    {
        // Thirty-four slots cover fields 2 to 35; a set patient type adds a 35th slot for field
        // 36, so the record grows by one field only when a type is set.
        string[] fields = new string[string.IsNullOrEmpty(f36x_PatientType) ? 34 : 35];
        for (int i = 0; i < fields.Length; i++)
            fields[i] = string.Empty;
        // fields[n - 2] is field n.
        fields[0] = f02_SequenceNr.ToString();
        fields[1] = WriteText(f03_PracticeId);
        fields[2] = WriteText(f04_LabId);
        fields[3] = WriteText(f05_SSN);
        fields[4] = f06_Patient.Serialize(eAstmSerializeInstructions.Default);
        fields[5] = WriteText(f07_MothersMaidenName);
        // The date of birth is written with its own format, unlike the other timestamps.
        fields[6] = WriteDateTime(f08_DOB, FormatDateTime_f08);
        fields[7] = WriteText(f09_Sex);
        fields[12] = WriteRepeats(f14_Physicians);
        fields[13] = WriteText(f15_VisitId);
        fields[24] = WriteText(f26_Location);
        fields[33] = WriteText(f35_DoseCat);
        // Field 36 is filled only when that slot was allocated above.
        if (fields.Length > 34) fields[34] = WriteText(f36x_PatientType);
        WriteFields(pb_, 'P', fields);
        SerializeMfrInfosAndComments(pb_);
        foreach (xAstmOrder order in Orders)
            order.Serialize(pb_);

        return pb_;
    }

    public bool Deserialize(PacketBuffer pb_, bool fReadChildren_)
    {
        try
        {
            List<xAstmField> fields = ReadFields(pb_, 'P');
            if (fields == null) return false;
            // A sequence number that cannot be read fails the whole record.
            if (!ReadSequenceNr(fields, out f02_SequenceNr)) return false;

            f03_PracticeId = Field(fields, 3).Contents;
            f04_LabId = Field(fields, 4).Contents;
            f05_SSN = Field(fields, 5).Contents;
            // Only the first repeat of field 6 is read as the patient name.
            f06_Patient = new xAstmPatientInfo(Storage).Deserialize(Field(fields, 6)[0]);
            f07_MothersMaidenName = Field(fields, 7).Contents;
            f08_DOB = ReadDateTime(Field(fields, 8));
            f09_Sex = Field(fields, 9).Contents;
            f14_Physicians = ReadRepeats(Field(fields, 14), rep => new xAstmPhysicianInfo(Storage).Deserialize(rep));
            f15_VisitId = Field(fields, 15).Contents;
            f26_Location = Field(fields, 26).Contents;
            f35_DoseCat = Field(fields, 35).Contents;
            // Field 36 is read like any other field, so a patient type in a received record is
            // kept and written again by Serialize.
            f36x_PatientType = Field(fields, 36).Contents;

            if (!fReadChildren_) return true;
            while (true)
            {
                // C, M and O records are children of a patient; any other record id ends the
                // patient with success.
                switch (NextRecordId(pb_))
                {
                    case 'C':
                    case 'M':
                        if (!DeserializeCommentOrMfrInfo(pb_)) return false;
                        break;

                    case 'O':
                        xAstmOrder order = new xAstmOrder(Storage);
                        // Each order reads its results with the same flag.
                        if (!order.Deserialize(pb_, fReadChildren_)) return false;
                        Orders.Add(order);
                        break;

                    default:
                        return true;
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions are recorded in the storage's error list and turned into false.
            Storage.ErrorList.Add($"Exception: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// A copy for storage_; its orders are copied too when fCloneChildren_ is set.
    /// </summary>
    public xAstmPatient Clone(xAstmStorage storage_, bool fCloneChildren_ = true)
    {
        xAstmPatient patient = new xAstmPatient(storage_);
        patient.f02_SequenceNr = f02_SequenceNr;
        patient.f03_PracticeId = f03_PracticeId;
        patient.f04_LabId = f04_LabId;
        patient.f05_SSN = f05_SSN;
        patient.f06_Patient = f06_Patient.Clone(storage_);
        patient.f07_MothersMaidenName = f07_MothersMaidenName;
        patient.f08_DOB = f08_DOB;
        patient.f09_Sex = f09_Sex;
        foreach (xAstmPhysicianInfo physician in f14_Physicians)
            patient.f14_Physicians.Add(physician.Clone(storage_));
        patient.f15_VisitId = f15_VisitId;
        patient.f26_Location = f26_Location;
        patient.f35_DoseCat = f35_DoseCat;
        patient.f36x_PatientType = f36x_PatientType;
        // The date format is copied too, so the copy writes its date of birth the same way.
        patient.FormatDateTime_f08 = FormatDateTime_f08;
        if (fCloneChildren_)
            foreach (xAstmOrder order in Orders)
                patient.Orders.Add(order.Clone(storage_, true));
        CloneBase(patient, storage_);

        return patient;
    }
}
