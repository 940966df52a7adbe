/*
 * Reads and writes a DG1 segment: the id, then sequence number, coding method, a coded value and a
 * description. Fields are separated by the storage's field delimiter and ended by its record
 * delimiters. Deserialize checks the id, reads the fields in that order, and reports problems by
 * adding to Storage.ErrorList and returning false instead of throwing.
 */
using System;

namespace prineTia.Framework
{
    public class xHL7DG1 : xHL7RecordBase
    {
        public const string id = "DG1";

        public int f01_SequenceNr = 1;
        public string f02_CodingMethod = string.Empty; // I
        public xHL7DG1Info f03_coding; // M xHL7DG1Info
        public string f04_Description = string.Empty;

        public xHL7DG1(xHL7Storage storage_) : base(storage_)
        {
            // f03_coding is created with the same storage, so Deserialize can fill it in place.
            f03_coding = new xHL7DG1Info(storage_);
        }

        public PacketBuffer Serialize(PacketBuffer pb_)
        {
            pb_.WriteString(id);
            pb_.Write(Storage.FieldDelimiter);
            // JoinComponents is given the field delimiter here, so the four values come out as
            // four separate fields.
            pb_.WriteString(xUtil.JoinComponents(Storage.FieldDelimiter, f01_SequenceNr.ToString(), f02_CodingMethod, f03_coding.Serialize(eAstmSerializeInstructions.Default), f04_Description));
            pb_.Write(Storage.RecordDelimiter);
            // A second record delimiter is written only when one is set to a nonzero character.
            if (Storage.RecordDelimiter1 != (char)0) pb_.Write(Storage.RecordDelimiter1);
            return pb_;
        }

        public bool Deserialize(PacketBuffer pb_)
        {
            try
            {
                pb_.ConsumeWhitespace();
                string s = pb_.PeekString(id.Length);
                if (s != id)
                {
                    Storage.ErrorList.Add(string.Format("Expected record id '{0}', read '{1}'", id, s));
                    return false;
                }
                s = pb_.ReadStringWithLen(id.Length);
                // The field delimiter after the id is skipped only if it is present.
                if (pb_.PeekByte() == Storage.FieldDelimiter) pb_.ReadByte();
                var f = pb_.NextHL7Field(Storage);
                // A sequence number that does not parse as an int stops reading with an error
                // entry and false, leaving the later fields unread.
                if (!int.TryParse(f.Contents, out f01_SequenceNr))
                {
                    Storage.ErrorList.Add("Unable to parse OBR record sequence number");
                    return false;
                }
                f02_CodingMethod = pb_.NextHL7Field(Storage).Contents;
                f03_coding.Deserialize(pb_.NextHL7Field(Storage));
                f04_Description = pb_.NextHL7Field(Storage).Contents;               
                pb_.ConsumeRecord(Storage);
            }
            catch (Exception ex)
            {
                // Any exception while reading becomes an error entry in Storage.ErrorList and a
                // false result.
                Storage.ErrorList.Add("Exception: " + ex.Message);
                return false;
            }
            return true;
        }

    }
}
