/*
 * Collects raw data chunks in a buffer and, when a one-shot 2000 ms timer fires, parses the text
 * as comma-separated lines, one result per line. HandleData appends each chunk and arms the timer
 * only when the state is None, moving it to Receiving. The timer callback turns each line into an
 * ASTM storage, passes it to the IQualIgen callback, then sets the state back to None. initialize
 * must run before HandleData, because it sets the logger, callback and timer. Specimen sequence
 * numbers are persisted in ConfigDb under the module name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using prineTia.Framework;

using timer = System.Threading.Timer;
using timerCallback = System.Threading.TimerCallback;

namespace prineTia.Translator.Qualigen
{
    public enum xParseState
    {
        None,
        Receiving,
        Complete
    }

    public interface IQualIgen
    {
        void OnResultsAvailable(xAstmStorage storage);
        void OnResultError(string error);
    }

    public class xQualigenParseState
    {
        /// <summary>
        /// Public so the translator can also reset it; None means the next chunk arms the timer,
        /// and Receiving means a timeout is already pending.
        /// </summary>
        public xParseState parseState = xParseState.None;

        timer m_dataIn;

        /// <summary>
        /// Time in mS between data.
        /// </summary>
        int m_timeOut;

        #region "Init/Destroy"

        IQualIgen m_cb;

        ILogger m_log;

        xParamDictionary m_params;

        xTranslatorBase m_trans;

        string m_module;

        public void initialize(xTranslatorBase translator_, IQualIgen cb_, xParamDictionary param_, string module_)
        {
            m_trans = translator_;
            m_cb = cb_;
            m_log = m_trans.Log;
            m_module = module_;
            m_params = param_;

            // The timeout is 2000 ms; the timer is created disarmed here and armed by HandleData.
            InitializeTimer(2000);
            parseState = xParseState.None;
        }

        public void Destroy()
        {
            distroyTimer();
        }

        #endregion

        public void HandleData(PacketBuffer pb)
        {
            AppendData(pb);

            m_log.Debug2("HandleMessage(xmDataAvailable)");

            // Only the first chunk after None arms the timer, and later chunks do not restart it,
            // so the buffer is parsed 2000 ms after the first chunk while chunks arriving in
            // Receiving simply join the buffer.
            switch (parseState)
            {
                case xParseState.None:
                    startTimer();
                    parseState = xParseState.Receiving;
                    break;
                case xParseState.Receiving:
                case xParseState.Complete:
                    break;
            }


        }
        private class QualResult
        {
            public decimal? value = null;
            public string units = String.Empty;
            public string result = String.Empty;
        }

        /// <summary>
        /// Sorts each character into '&lt;'/'&gt;' qualifiers, numeric characters (digits, '.',
        /// '-') or units, then appends the parsed number to the qualifiers. With '.' as the current
        /// culture's decimal point, "&lt;0.5" gives result "&lt;0.5", and "+4.22748" gives result
        /// "4.22748" with units "+".
        /// </summary>
        private QualResult extractQualResult(string value)
        {
            QualResult result = new QualResult();
            string val = string.Empty;

            for (int i = 0; i < value.Length; i++)
            {
                if (value[i]=='<' || value[i] == '>')
                {
                    result.result += value[i];
                }
                else if (Char.IsNumber(value[i]) || value[i]=='.' || value[i]=='-')
                {
                    val += value[i];
                }
                else
                {
                    result.units += value[i];
                }
            }

            if (val != string.Empty)
            {
                decimal d;
                if (Decimal.TryParse(val, out d))
                {
                    result.value = d;
                    result.result += d.ToString();
                }
            }
            else
            {
                // When there are no numeric characters, the whole raw text becomes the result and
                // the units are dropped.
                result.units = string.Empty;
                result.result = value;
            }

            return result;
        }


        /// <summary>
        /// Maps the field count of one line to field positions: 6 fields start with the result and
        /// date, while 7 and 9 fields skip index 1 and take the date from index 2. Any other count
        /// reports "Invalid Format" through the callback and returns null; an exception while
        /// building also returns null after logging.
        /// </summary>
        private xAstmStorage Generate_xAstm(List<string> list)
        {
            QualResult qr =null;
            string date = string.Empty;
            string instrument = string.Empty;
            string model = string.Empty;
            string testCode = string.Empty;
            string unitInformation = string.Empty;

            PacketBuffer massagedBuffer = new PacketBuffer();

            if (list.Count == 6)
            {
                qr = extractQualResult(list[0].Trim());
                date = list[1].Trim();
                instrument = list[2].Trim();
                model = list[3].Trim();
                testCode = list[4].Trim();
                unitInformation = list[5].Trim();
            }
            else if (list.Count == 7)
            {
                qr = new QualResult();
                // The 7-field layout carries the result as plain text, so no numeric extraction is
                // done.
                qr.result = list[0].Trim(); // "NOT_REACTIVE";
                date = list[2].Trim(); //" "2022/05/06 18:32:26";
                instrument = list[3].Trim(); // " "Qualigen";
                model = list[4].Trim(); // " UM1";
                testCode = list[5].Trim(); // " "203410";
                unitInformation = list[6].Trim(); //" 0";
            }
            else if (list.Count == 9)
            {
                //      EX: +4.22748,  93 %
                qr = extractQualResult(list[0].Trim());
                //      EX: 2022/05/12 15:50:08
                date = list[2].Trim();
                instrument = list[3].Trim();
                model = list[4].Trim();
                //      EX: 203310
                testCode = list[5].Trim();
                //      EX: 2
                unitInformation = list[6].Trim();

                //      EX: 02  5 25
            }
            else
            {
                m_cb.OnResultError("Invalid Format");
                return null;
            }


            try
            {
                xAstmStorage storage = new xAstmStorage();

                //      HEADER
                xAstmHeader header = storage.Header;
                header.f12_ProcessingID = "P";
                // The instrument and model from the line become components of the sender id.
                header.f05_SenderId.Add("Qualigen" + "^" + instrument + "^" + model);
                header.f14_Timestamp = DateTime.Now;
                //      PATIENTS
                xAstmPatient pat = new xAstmPatient(storage);
                header.Patients.Add(pat);
                {
                    //      ORDER
                    xAstmOrder order = new xAstmOrder(storage);
                    //      ADD to patient
                    pat.Orders.Add(order);
                    // Each generated order takes a new persisted sequence number as its specimen
                    // id.
                    order.f03_SpecimenIds.Add(createSequenceNumber());
                    //      Test Code Assay Identification, TestCode
                    order.f05_TestIds.Add(new xAstmTestInfo(storage) { c04_TestCode = testCode });
                    ////     Priority
                    order.f06_Priorities.Add("R");
                    //      Action Code
                    order.f12_ActionCode = "N";
                    //      Specimen Descriptor |||||4^mL
                    order.f16_SpecimenDescriptor.c01_SpecimenType = String.Empty;
                    //      Results Report timestamp Date/Time
                    DateTime.TryParse(date, out order.f23_ResultsReportTimestamp);

                    // If the date text did not parse, TryParse above left the report timestamp at
                    // DateTime.MinValue, and the result's started timestamp copies that value.
                    order.f26_RecordType = "F";
                    {
                        //     ITEM RESULT NUMBER
                        int resultNumber = 1;

                        xAstmResult result = new xAstmResult(storage);
                        order.Results.Add(result);
                        result.f02_SequenceNr = resultNumber++;

                        {
                            result.f03_TestIds.Add(new xAstmTestInfo(storage) { c04_TestCode = testCode });
                        }
                        //      Result Value
                        result.f04_ResulValues.Add(qr.result);
                        //      Normal Hi/Lo
                        result.f07_ResultAbnormal.Add("N");
                        //      Result Status
                        result.f09_ResultStatus = "F";
                        //      Started timestamp 
                        result.f12_StartedTimestamp = order.f23_ResultsReportTimestamp;
                    }
                }


                return storage;
            }
            catch (Exception ex)
            {
                m_log.Error(ex.Message);
            }
            return null;
        }


        /// <summary>
        /// Reads the module's sequence_number parameter, increments it and writes it back; starting
        /// from the default "0", the first call returns "1" and the next returns "2".
        /// </summary>
        private string createSequenceNumber()
        {
            var param = ConfigDb.Instance.ReadParams("translator", null, m_module);
            int seqNumber = param.ParamInt("sequence_number", "0");
            seqNumber++;

            if (!param.ContainsKey("sequence_number"))
            {
                param.Add("sequence_number", seqNumber.ToString());
            }
            param["sequence_number"] = seqNumber.ToString();
            ConfigDb.Instance.InsertOrReplaceParams(param, m_module);

            return seqNumber.ToString();
        }

        #region "Buffer"
        public PacketBuffer Buffer = new PacketBuffer();

        /// <summary>
        /// Holds the fields of the line being parsed; each line replaces it.
        /// </summary>
        public List<string> lines = new List<string>();

        public void AppendData(PacketBuffer pb_)
        {
            // Copies the chunk's bytes onto the end of the shared buffer, which the timer callback
            // drains.
            Buffer.Write(pb_.RawUnsafeBuffer, pb_.Length);
        }

        #endregion

        #region "Timer"
        /// <summary>
        ///     Start timer to identify data transaction timeout.
        /// </summary>
        void InitializeTimer(int timeout_)
        {
            m_timeOut = timeout_;
            createTimer();

        }

        /// <summary>
        /// Create timer object on demand.
        /// </summary>
        void createTimer()
        {
            if (m_dataIn == null)
            {
                // An infinite due time and period create the timer disarmed.
                m_dataIn = new timer(timeoutEvent, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }
        }

        /// <summary>
        /// Timeout handler event
        /// </summary>
        private void timeoutEvent(object state)
        {
            // Runs on a thread-pool thread; the whole buffer is taken as text and cleared before
            // parsing, so bytes appended afterwards are not part of this pass.
            string text = Buffer.GetRangeCopyAsString(0, Buffer.Length);
            Buffer.Clear();

            // One result a line.
            foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Fields keep their surrounding spaces here; Generate_xAstm trims the ones it
                // uses.
                lines = line.Split(',').ToList();
                xAstmStorage astm = Generate_xAstm(lines);
                if (astm != null)
                {
                    m_cb.OnResultsAvailable(astm);
                }
            }

            // Back to None so the next chunk arms the timer again.
            parseState = xParseState.None;

        }

        /// <summary>
        /// Stop timer.
        /// </summary>
        void stopTimer()
        {
            if (m_dataIn != null)
            {
                m_dataIn.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }
        }

        /// <summary>
        /// Start timeout timer.
        /// </summary>
        void startTimer()
        {
            if (m_dataIn != null)
            {
                // A due time of m_timeOut with an infinite period fires the callback once.
                m_dataIn.Change(m_timeOut, System.Threading.Timeout.Infinite);
            }
        }

        /// <summary>
        /// Destroy timer object.
        /// </summary>
        void distroyTimer()
        {
            if (m_dataIn != null)
            {
                m_dataIn.Dispose();
                // Nulling the field turns startTimer and stopTimer into no-ops afterwards.
                m_dataIn = null;
            }
        }
        #endregion

    }

}
