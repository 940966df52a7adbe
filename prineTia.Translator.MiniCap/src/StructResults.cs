/*
 * Turns one fixed-layout MiniCap result record held in a PacketBuffer into an ASTM-style record
 * tree (header, one patient, orders and results) and returns it, serialized, inside an xwmResults
 * message. Each named value is cut from the buffer by a start/length pair and trimmed. Records
 * whose program code is "F" become a single result carrying extended comment lines. All other
 * records become a main concentration result plus one order per fraction percentage, fraction
 * concentration, peak percentage, peak concentration and ratio. makeOrder and makeResult fill in
 * the shared test code, timestamp and status for those orders and results.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;

using prineTia.Framework;

namespace prineTia.Translator.MiniCap
{
    public class mcResults
    {
        /// <summary>
        /// Maps each field name to a Tuple of (start offset, length), which returnFieldValue passes
        /// unchanged to GetRangeCopyAsString. NumberOfDots is read only as the place where
        /// returnExtendedComments starts its search for '|'.
        /// </summary>
        Dictionary<string, Tuple<int, int>> fields = new Dictionary<string, Tuple<int, int>>()
        {
            {"ProgramCode", Tuple.Create(1,1)},
            {"SampleID", Tuple.Create(6,15)},
            {"PatientName", Tuple.Create(21,30)},
            {"DOB", Tuple.Create(51,8)},
            {"Sex", Tuple.Create(59,1)},
            {"Concentration", Tuple.Create(91,5)},
            {"Units", Tuple.Create(96,8)},
            {"Free1", Tuple.Create(104,30)},
            {"Free2", Tuple.Create(134,30)},
            {"Free3", Tuple.Create(164,30)},
            {"Free4", Tuple.Create(194,30)},
            {"Free5", Tuple.Create(224,30)},
            {"AnalysisDate", Tuple.Create(257,8)},
            {"NumberOfFractions", Tuple.Create(265,2)},
            {"PeekNameStart", Tuple.Create(467,10)},
            {"PeekPctStart", Tuple.Create(507,5)},
            {"PeekConcStart", Tuple.Create(527,5)},
            {"PathologicalFlag", Tuple.Create(547,1)},
            {"Ratio1", Tuple.Create(548,5)},
            {"Ratio2", Tuple.Create(553,5)},
            {"Comment", Tuple.Create(558,230)},
            {"QCSampleFlag", Tuple.Create(789,1)},


            { "NumberOfDots", Tuple.Create(190, 4)},

            {"CurveScale", Tuple.Create(795,4)},
            {"StartPeak1", Tuple.Create(799,4)}
        };

        /// <summary>
        /// Fraction table: names, percentages and concentrations sit in three parallel arrays of
        /// fixed-width slots. The name array spans 267 to 366, which is ten slots of 10 before the
        /// percentage array begins.
        /// </summary>
        const int fractionNameStart = 267;
        const int fractionPctStart = 367;
        const int fractionConcStart = 417;
        const int fractionNameLen = 10;
        const int fractionPctLen = 5;
        const int fractionConcLen = 5;

        /// <summary>
        /// Peak table: four parallel slots per array. The last concentration slot, at 527 + 3*5 =
        /// 542, ends at 546, just before PathologicalFlag at 547.
        /// </summary>
        const int peekNameStart = 467;
        const int peekNameLen = 10;
        const int peekPctStart = 507;
        const int peekPctLen = 5;
        const int peekConcStart = 527;
        const int peekConcLen = 5;
        /// <summary>
        /// Builds the whole record tree in one storage object, which every record is created
        /// against, then serializes it. OrderSeq numbers every order in the order they are added.
        /// ResultSeq restarts at 1 for each fraction, for each peak and before the ratios.
        /// </summary>
        public xwmResults deSerialize(PacketBuffer pb_, QuaritoMiniCap au_)
        {
            // The header, with fixed sender "MiniCap", processing ID "P" and the current time, is
            // the root of the tree.
            xAstmStorage storage = new xAstmStorage();

            xAstmHeader header = new xAstmHeader(storage);
            header.f05_SenderId.Add("MiniCap");
            header.f12_ProcessingID = "P";
            header.f14_Timestamp = DateTime.Now;
            storage.Header = header;

            xAstmPatient pat = new xAstmPatient(storage);
            pat.f02_SequenceNr = 1;
            header.Patients.Add(pat);

            xAstmResult res = new xAstmResult(storage);

            int orderSeq = 1;
            int resultSeq = 1;
            // Read once and copied into the specimen ID of every order created below.
            string sampleid = returnFieldValue("SampleID", pb_);

            xAstmOrder order1 = new xAstmOrder(storage);
            order1.f02_SequenceNr = orderSeq++;
            order1.f03_SpecimenIds.Add(sampleid);
            // The first order's test code is the raw program code value, so each record yields at
            // least this one order.
            order1.f05_TestIds.Add(new xAstmTestInfo(storage) { c04_TestCode = returnFieldValue("ProgramCode", pb_) });

            order1.f23_ResultsReportTimestamp = DateTime.Now;
            order1.f26_RecordType = "O";
            pat.Orders.Add(order1);

            resultSeq = 1;
            string comment = string.Empty;

            // Program code "F" takes the comment-only path. Fractions, peaks and ratios are never
            // read for such records.
            if (returnFieldValue("ProgramCode", pb_) == "F")
            {
                res = new xAstmResult(storage);
                res.f02_SequenceNr = resultSeq++;
                res.f03_TestIds.Add(new xAstmTestInfo(storage) { c04_TestCode = returnFieldValue("ProgramCode", pb_) });
                res.f04_ResulValues.Add("Extended Comment");
                res.f13_CompletedTimestamp = DateTime.Now;
                res.f09_ResultStatus = "F";
                order1.Results.Add(res);

                string[] acomment;
                // Each piece of the split comment becomes its own comment record, numbered from 1.
                // A trailing RS yields an empty last piece, which still gets a record.
                if (returnExtendedComments(pb_, storage.EscapeDelimiter, out acomment))
                {
                    int iline = 1;
                    foreach (string l in acomment)
                    {
                        xAstmComment cmt = new xAstmComment(storage);
                        cmt.f02_SequenceNr = iline++;
                        cmt.f04c2_CommentText = l;
                        res.Comments.Add(cmt);
                    }
                }
            }
            else
            {
                res = new xAstmResult(storage);
                res.f03_TestIds.Add(new xAstmTestInfo(storage) { c04_TestCode = returnFieldValue("ProgramCode", pb_) });
                res.f04_ResulValues.Add(returnFieldValue("Concentration", pb_));
                res.f05_Units = returnFieldValue("Units", pb_);
                res.f13_CompletedTimestamp = DateTime.Now;
                res.f09_ResultStatus = "F";
                order1.Results.Add(res);

                // Convert.ToInt32 throws FormatException when the trimmed field is empty or not
                // numeric, so the method fails instead of producing zero orders.
                int numOfFractions = Convert.ToInt32(returnFieldValue("NumberOfFractions", pb_));

                for (int i = 0; i < numOfFractions; i++)
                {
                    // Example: for i = 2, the name is read at 267+20 = 287, the percentage at
                    // 367+10 = 377 and the concentration at 417+10 = 427.
                    int offsetName = fractionNameStart + i * 10;
                    int offsetPct = fractionPctStart + i * 5;
                    int offsetConc = fractionConcStart + i * 5;

                    string testname = pb_.GetRangeCopyAsString(offsetName, fractionNameLen).Trim();
                    // A blank name slot adds nothing and does not advance orderSeq, so order
                    // numbers stay consecutive.
                    if (testname != string.Empty)
                    {
                        order1 = new xAstmOrder(storage);
                        order1.f02_SequenceNr = orderSeq++;
                        order1.f03_SpecimenIds.Add(sampleid);
                        // makeOrder fills in and returns the same object, so the order added here
                        // is order1, which receives the result below.
                        pat.Orders.Add(makeOrder(storage, order1, pb_.GetRangeCopyAsString(offsetName, fractionNameLen).Trim() + "-Pct"));

                        res = new xAstmResult(storage);
                        resultSeq = 1;
                        res.f02_SequenceNr = resultSeq++;
                        // The name gets the suffix "-Pct", so two tests come from one fraction.
                        // The record-wide Units value is reused for the fraction values.
                        order1.Results.Add(makeResult(storage, res, pb_.GetRangeCopyAsString(offsetName, fractionNameLen).Trim() + "-Pct",
                            pb_.GetRangeCopyAsString(offsetPct, fractionPctLen), returnFieldValue("Units", pb_)));

                        // -----
                        order1 = new xAstmOrder(storage);
                        order1.f02_SequenceNr = orderSeq++;
                        order1.f03_SpecimenIds.Add(sampleid);
                        // Second order for the same fraction, this time with the concentration
                        // slot and the suffix "-Conc".
                        pat.Orders.Add(makeOrder(storage, order1, pb_.GetRangeCopyAsString(offsetName, fractionNameLen).Trim() + "-Conc"));

                        res = new xAstmResult(storage);
                        res.f02_SequenceNr = resultSeq++;
                        order1.Results.Add(makeResult(storage, res, pb_.GetRangeCopyAsString(offsetName, fractionNameLen).Trim() + "-Conc",
                            pb_.GetRangeCopyAsString(offsetConc, fractionConcLen), returnFieldValue("Units", pb_)));
                    }
                }

                
                // Same pattern as the fraction loop but over a fixed four peak slots, with strides
                // taken from the peak length constants.
                for (int i = 0; i < 4; i++)
                {
                    int offsetName = peekNameStart + i * peekNameLen;
                    int offsetPct = peekPctStart + i * peekPctLen;
                    int offsetConc = peekConcStart + i * peekConcLen;

                    string testname = pb_.GetRangeCopyAsString(offsetName, peekNameLen).Trim();
                    if (testname != string.Empty)
                    {
                        order1 = new xAstmOrder(storage);
                        order1.f02_SequenceNr = orderSeq++;
                        order1.f03_SpecimenIds.Add(sampleid);
                        pat.Orders.Add(makeOrder(storage, order1, pb_.GetRangeCopyAsString(offsetName, peekNameLen).Trim() + "-Pct"));

                        res = new xAstmResult(storage);
                        resultSeq = 1;
                        res = new xAstmResult(storage);
                        res.f02_SequenceNr = resultSeq++;
                        order1.Results.Add(makeResult(storage, res, pb_.GetRangeCopyAsString(offsetName, peekNameLen).Trim() + "-Pct",
                            pb_.GetRangeCopyAsString(offsetPct, peekPctLen), returnFieldValue("Units", pb_)));

                        // -----
                        order1 = new xAstmOrder(storage);
                        order1.f02_SequenceNr = orderSeq++;
                        order1.f03_SpecimenIds.Add(sampleid);
                        pat.Orders.Add(makeOrder(storage, order1, pb_.GetRangeCopyAsString(offsetName, peekNameLen).Trim() + "-Conc"));

                        res = new xAstmResult(storage);
                        res.f02_SequenceNr = resultSeq++;
                        order1.Results.Add(makeResult(storage, res, pb_.GetRangeCopyAsString(offsetName, peekNameLen).Trim() + "-Conc",
                            pb_.GetRangeCopyAsString(offsetConc, peekConcLen), returnFieldValue("Units", pb_)));
                    }
                }

                // The two ratios always produce orders, even when their fields are blank. Their
                // units are a single space, not the Units field.
                order1 = new xAstmOrder(storage);
                order1.f02_SequenceNr = orderSeq++;
                order1.f03_SpecimenIds.Add(sampleid);
                pat.Orders.Add(makeOrder(storage, order1, "Ratio1"));

                res = new xAstmResult(storage);
                resultSeq = 1;
                res = new xAstmResult(storage);
                res.f02_SequenceNr = resultSeq++;
                order1.Results.Add(makeResult(storage, res, "Ratio1",
                    returnFieldValue("Ratio1", pb_), " "));

                order1 = new xAstmOrder(storage);
                order1.f02_SequenceNr = orderSeq++;
                order1.f03_SpecimenIds.Add(sampleid);
                pat.Orders.Add(makeOrder(storage, order1, "Ratio2"));

                res = new xAstmResult(storage);
                res.f02_SequenceNr = resultSeq++;
                order1.Results.Add(makeResult(storage, res, "Ratio2",
                    returnFieldValue("Ratio2", pb_), " "));
            }

            PacketBuffer result = new PacketBuffer();

            // SendingEntityUid comes from the engine configuration and SourceDeviceUid from the
            // module passed in as au_. The blob holds the first result.Length bytes of the buffer
            // that storage serializes into.
            xwmResults ret_ = new xwmResults
            {
                MessageUid = Guid.NewGuid(),
                SendingEntityUidType = kvKey.UID_TYPE_MODULE,
                SendingEntityUid = ConfigDb.Instance.EngineUid,
                RecipientEntityUidType = kvKey.UID_TYPE_APPLICATION,
                RecipientEntityUid = Guid.Empty,
                SourceDeviceUid = au_.ModuleUid,
                BlobType = kvKey.RESULTS_NATIVE,
                BinaryBlob = storage.Serialize(result).GetRangeCopy(0, result.Length)
            };

            byte[] ab = storage.Serialize(result).GetRangeCopy(0, result.Length);

            xAstmStorage xa = new xAstmStorage();

            xa.Deserialize(new PacketBuffer(ab, false), true);

            return ret_;

        }

        /// <summary>
        /// Adds the test code, the current report time and record type "O" to an order that the
        /// caller has already numbered. Returns the same order so that the call can be nested
        /// inside Add.
        /// </summary>
        xAstmOrder makeOrder(xAstmStorage storage, xAstmOrder order, string testname)
        {
            order.f05_TestIds.Add(new xAstmTestInfo(storage) { c04_TestCode = testname });

            order.f23_ResultsReportTimestamp = DateTime.Now;
            order.f26_RecordType = "O";
            return order;
        }

        /// <summary>
        /// Sets the test code, one value, units, completion time and final status "F" on a result
        /// that the caller has already numbered. The value is passed in untrimmed, so fixed-width
        /// padding is kept.
        /// </summary>
        xAstmResult makeResult(xAstmStorage storage, xAstmResult result, string testname, string value,
                                string units)
        {
            result.f03_TestIds.Add(new xAstmTestInfo(storage) { c04_TestCode = testname });
            result.f04_ResulValues.Add(value);
            result.f05_Units=units;

            result.f13_CompletedTimestamp = DateTime.Now;
            result.f09_ResultStatus= "F";
            return result;
        }

        bool isFieldThere(string key)
        {
            if (fields.TryGetValue(key, out Tuple<int, int> val))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns the trimmed text at the field's start and length, or an empty string for a name
        /// not in the table. Example: SampleID reads 15 characters from offset 6.
        /// </summary>
        string returnFieldValue(string key, PacketBuffer pb_)
        {
            if (fields.TryGetValue(key, out Tuple<int, int> val))
            {
                string t = pb_.GetRangeCopyAsString(val.Item1, val.Item2).Trim();
                return t;
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns false and leaves acomment null when no comment block can be found. This covers
        /// no '|' after the NumberOfDots offset, a terminator right after the '|', or no 0x03 or
        /// 0x04 anywhere after it.
        /// </summary>
        bool returnExtendedComments(PacketBuffer pb_, char esc, out string[] acomment)
        {
            acomment = null;
            if (!isFieldThere("NumberOfDots"))
                return false;

            if (fields.TryGetValue("NumberOfDots", out Tuple<int, int> field))
            {
                int posOfPipe = pb_.GetPatternPosition(field.Item1, (byte)'|');
                if (posOfPipe < 0)
                    return false;
                // Only the single byte after the '|' is checked, to tell an empty block from one
                // with text in it.
                byte[] nextByte = pb_.GetRangeCopy(posOfPipe + 1, 1);
                if (nextByte[0] == 0x03 || nextByte[0] == 0x04)//It's expanded characters <ETX> <EOT>
                    return false;

                int posFirst03 = pb_.GetPatternPosition(posOfPipe, (byte)0x03);
                int posFirst04 = pb_.GetPatternPosition(posOfPipe, (byte)0x04);
                if (posFirst04 < 0 && posFirst03 < 0)
                    return false;
                int posOfEnd = 0;
                // A 0x03 found after the '|' is used as the end even if a 0x04 appears earlier.
                if (posFirst03 < 0)
                    posOfEnd = posFirst04;
                else
                    posOfEnd = posFirst03;
                // Example: with the '|' at 300 and the 0x03 at 420, this reads 119 bytes from 301,
                // which leaves out both delimiters.
                string s = pb_.GetRangeCopyAsString(posOfPipe + 1, posOfEnd - posOfPipe - 1);
                acomment = s.Split('\x1E');//We split a valid extended comment at RS delimiter
                return true;
            }
            return false;
        }
    }
}
