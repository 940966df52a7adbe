/*
 * Turns framed XML results from a cell counter into serialized xAstm records and routes them to
 * other modules. Incoming bytes are appended to a shared PacketBuffer under its SyncRoot. GetFrame
 * then runs a two-state scan for checksum-delimited frames, acknowledging each complete frame over
 * the opened resource and returning its XML. Generate_xAstm filters the sample, picks identifiers
 * according to module params, and builds a header, patient, order and results before serializing
 * them. The bytes are then wrapped in a tunnel or results wire message for each configured route,
 * and a results message is also posted to the data server uid. ReceiveMessage dispatches each
 * message to a HandleMessage overload; xmRun opens the resource, and xmResourceOpen supplies the
 * uid used for acks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Globalization;

using prineTia.Framework;

namespace prineTia.Translator.Medonic {

public class QuaritoMedonic : xTranslatorBase {

    /// <summary>
    /// Destination modules loaded by InitializeTranslator and walked for every complete message, so
    /// initialization must run before any data is handled.
    /// </summary>
    List<xModule> m_Routes;

    /// <summary>
    /// Backing field for parseState; writes through the property also log the new state.
    /// </summary>
    public xParseState parseState_ = xParseState.None;

    public QuaritoMedonic( xModule module_, xParamDictionary params_, IPluginActivator activator_ ) : base ( module_, params_, activator_ ) {
    }

    /// <summary>
    /// Resets the frame scanner to searching and reloads this module's destination routes from the
    /// config database.
    /// </summary>
    protected override void InitializeTranslator() {
        parseState = xParseState.None;
        m_Routes = ConfigDb.Instance.GetDestinationRoutesFor( ModuleName );
        m_log.Debug4( "Found "+ m_Routes.Count +" Routes" );
        foreach ( var r in m_Routes ) {
            m_log.Debug4( r.module_name );
        }
    }

    protected override void DestroyTranslator() {
    }

    /// <summary>
    /// Only posts the open request; the resource uid arrives later in the xmResourceOpen handler.
    /// </summary>
    private void ConnectToResource() {
        LinkState = eLinkState.LINK_CONNECT_INIT;
        Log.Debug( "Connecting to Resource" );
        m_Connector.Post( new xmOpenResource( ModuleUid ) );
    }

    /// <summary>
    /// Target of the ack written by GetFrame; Guid.Empty until xmResourceOpen arrives and again
    /// after xmResourceClosed.
    /// </summary>
    private Guid m_ResourceUid = Guid.Empty;

    private void HandleMessage( xmResourceOpen xm_ ) {
        m_log.Debug2( "HandleMessage(xmConnected)" );
        m_ResourceUid = xm_.ResourceUid;
    }

    private void HandleMessage( xmResourceClosed xm_ ) {
        m_log.Debug4( "Disconnected" );
        m_ResourceUid = System.Guid.Empty;
    }

    public xParseState parseState {
        get { return parseState_; }
        set { parseState_ = value; m_log.Debug2( "Parse State "+ parseState_.ToString() ); }
    }

    /// <summary>
    /// Accumulates raw bytes across xmDataAvailable calls until a whole frame is present; it is
    /// cleared after a complete frame, a malformed frame or an overflow.
    /// </summary>
    public PacketBuffer Buffer = new PacketBuffer();

    /// <summary>
    /// beginCksm opens a frame, the checksum is computed starting at beginMsg, and endCksm carries
    /// the two transmitted checksum values before its closing "--&gt;".
    /// </summary>
    string beginMsg = "<!--:Begin:Msg:";
    string beginCksm =  "<!--:Begin:Chksum:";
    string endCksm = "<!--:End:Chksum:";

    string xml = String.Empty;

    /// <summary>
    /// Appending and scanning happen under the same lock, so bytes from another call cannot slip in
    /// between them; at most one frame is extracted per call.
    /// </summary>
    private void HandleMessage( xmDataAvailable xm_ ) {
        eAstm1381ParseResult parse;
        string xml_;
        lock ( Buffer.SyncRoot ) {
            m_log.Debug2( "HandleMessage(xmDataAvailable)" );
            Buffer.Write( xm_.Data.RawUnsafeBuffer, xm_.Data.Length );
            parse = GetFrame( out xml_ );
        }

        if ( !parse.Has( eAstm1381ParseResult.COMPLETE_MSG_RETURNED ) )
            return;

        // Null means the sample was filtered out or rejected, and then nothing is routed.
        PacketBuffer data = Generate_xAstm( xml_ );
        if ( data == null ) return;

        // Used only for routes whose device_type param is "Tunnel"; its recipient uid is filled in
        // per route inside the loop below.
        var tunnelMsg = new xwmTunnel();
        {
            tunnelMsg.MessageUid = Guid.NewGuid();
            tunnelMsg.SendingEntityUidType = kvKey.QuaritoModuleUid;
            tunnelMsg.SendingEntityUid = ModuleUid;
            tunnelMsg.RecipientEntityUidType = kvKey.QuaritoModuleUid;
            tunnelMsg.BlobType = kvKey.kvMessageDataType_xAstm;
            tunnelMsg.BinaryBlob = data.GetRangeCopy( 0, data.Length );
        }
        xwmTunnel xwm = tunnelMsg;

        // Addressed with an empty recipient uid; this one instance goes to every non-tunnel route
        // and to the data server.
        var resultsTx = new xwmResults();
        {
            resultsTx.SendingEntityUidType = kvKey.EngineUid;
            resultsTx.SendingEntityUid = ConfigDb.Instance.EngineUid;
            resultsTx.RecipientEntityUidType = kvKey.QuaritoUid;
            resultsTx.RecipientEntityUid = Guid.Empty;
            resultsTx.MessageUid = Guid.NewGuid();
            resultsTx.SourceDeviceUid = ModuleUid;
            resultsTx.BlobType = kvKey.kvMessageDataType_xAstm;
            resultsTx.BinaryBlob = data.GetRangeCopy( 0, data.Length );
        }
        xwmResults xw = resultsTx;

        // Each route's params are read fresh. "Tunnel" routes get the tunnel message with
        // RecipientEntityUid overwritten to that module before posting; any other value, including
        // the "None" default, gets the results message.
        foreach ( xModule module in m_Routes ) {
            xParamDictionary p = ConfigDb.Instance.ReadParams( module.module_type, module.module_subtype, module.module_name );
            m_log.Debug4( "Checking for device_type tunnel on "+ module.module_name );
            if ( p.ParamString( "device_type", "None" ) == "Tunnel" ) {
                xwm.RecipientEntityUid = module.module_uid;
                PostToParent( new xmRoutedWireMessage( ModuleUid, module.module_uid, xwm ) );
            } else {
                PostToParent( new xmRoutedWireMessage( ModuleUid, module.module_uid, xw ) );
            }
        }

        //SendMessage all astm to tdsv
        PostToParent( new xmRoutedWireMessage( ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, xw ) );
    }

    private void HandleMessage( xmError xm_ ) {
        m_log.Error( xm_.Message );
    }

    /// <summary>
    /// Value of the first child element named n, or an empty string when there is none.
    /// </summary>
    string returnElementValue( XElement item, string n ) {
        XElement itemElement = item.Elements( n ).FirstOrDefault();
        return itemElement != null ? itemElement.Value : String.Empty;
    }

    /// <summary>
    /// Looks under every element named element for a node whose "n" child equals n and returns that
    /// node's first "v" child text. For example, a node with
    /// &lt;n&gt;SORC&lt;/n&gt;&lt;v&gt;2&lt;/v&gt; under smpinfo yields "2" for n "SORC". Only the
    /// first match counts, and a missing node or missing v gives an empty string.
    /// </summary>
    string returnNodeValue( XElement xml, string element, string n ) {
        string rv = String.Empty;

        var datargs = from arg in xml.Descendants( element ).Descendants()
                        where arg.HasElements && returnElementValue( arg, "n" ) == n
                        select new {
                            v = ( arg.Elements( "v" ).FirstOrDefault() == null ) ? string.Empty : (string)arg.Elements( "v" ).FirstOrDefault().Value
                        };

        foreach ( var item in datargs ) {
            rv = item.v;
            break;
        }

        return rv;
    }

    /// <summary>
    /// Builds exactly one header, patient and order, fills them from the smpinfo and instrinfo
    /// fields, and adds one result per mapped entry under smpresults.
    /// </summary>
    PacketBuffer Generate_xAstm( String xml_ ) {
        xAstmStorage astm = new xAstmStorage();
        xAstmHeader astmHeader = astm.Header;
        astmHeader.f12_ProcessingID = "P";

        astmHeader.f14_Timestamp = DateTime.Now;

        xAstmPatient astmPatient = new xAstmPatient( astm );
        astmHeader.Patients.Add( astmPatient );

        xAstmOrder astmOrder = new xAstmOrder( astm );
        astmPatient.Orders.Add( astmOrder );

        StringReader strReader = new StringReader( xml_ );

        XmlReader xmlReader = XmlReader.Create( strReader );

        // XElement.Load throws on malformed XML, and nothing in this method catches it.
        XElement dataFromString = XElement.Load( xmlReader );

        // A BLMD of "1" drops the sample whatever its type; when CLVL is "C", a BLMD of "0" drops
        // it too.
        if ( returnNodeValue( dataFromString, "smpinfo", "BLMD" ) == "1" ) {
            return null;
        }

        if ( returnNodeValue( dataFromString, "smpinfo", "CLVL" ) == "C" ) {
            if ( returnNodeValue( dataFromString, "smpinfo", "BLMD" ) == "0" ) {
                return null;
            }
        }

        bool isControl = false;

        string SorC = returnNodeValue( dataFromString, "smpinfo", "SORC" );

        // SORC "0" is a patient sample and "2" is a control; any other value, including a missing
        // one, is logged and the sample is dropped.
        switch ( SorC ) {
        case "0":
            isControl = false;
            break;
        case "2":
            isControl = true;
            break;
        default:
            Log.Error( "Invalid Sample Type received " + returnNodeValue( dataFromString, "smpinfo", "SORC" ) );
            return null;
        }

        astmHeader.f05_SenderId.Add( returnNodeValue( dataFromString, "instrinfo", "PRDI" ) );

        // Identifiers are resolved before the allow_control check, so a dropped control still
        // reads its params.
        Identifiers ident = returnIdentifiers( dataFromString, isControl );

        // Controls are kept unless the allow_control param is false; it defaults to true.
        if ( isControl && !m_params.ParamBool( "allow_control", "true" ) ) {
            return null;
        }

        if ( isControl ) {
            // The control lab id is the lot number without its last character, so "12345A" becomes
            // "12345" and an empty lot stays empty. CLVL then sets the patient type: L gives 10, H
            // gives 12, and N or anything else gives 11.
            astmPatient.f04_LabId = ident.lotNo.Length > 0 ? ident.lotNo.Substring( 0, ( ident.lotNo ).Length - 1 ) : ident.lotNo;
            astmPatient.f36x_PatientType = "11";
            switch ( returnNodeValue( dataFromString, "smpinfo", "CLVL" ) ) {
            case "L":
                astmPatient.f36x_PatientType = "10";
                break;
            case "N":
                astmPatient.f36x_PatientType = "11";
                break;
            case "H":
                astmPatient.f36x_PatientType = "12";
                break;
            }

        }
        else {
            // For patient samples the lab id comes from the labno selection, and the patient type
            // is fixed at "00".
            astmPatient.f04_LabId = ident.labNo;
            astmPatient.f36x_PatientType = "00";
        }

        astmPatient.f03_PracticeId = ident.mrn;

        DateTime run_date = DateTime.Now;
        // DATE must match yyyy-MM-ddTHH:mm:ss exactly under the invariant culture; otherwise the
        // current time is used.
        if ( !DateTime.TryParseExact( returnNodeValue( dataFromString, "smpinfo", "DATE" ), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out run_date ) ) {
            Log.Error( "Date Time of run is invalid, using current date/time" );
            run_date = DateTime.Now;
        }

        if ( isControl ) {
            // A control's specimen id is the run time formatted as MMddHHmmss with the lab id
            // appended.
            astmOrder.f03_SpecimenIds.Add( run_date.ToString( "MMddHHmmss" ) + astmPatient.f04_LabId );
        }
        else {
            astmOrder.f03_SpecimenIds.Add( ident.specimenId );
        }
        // Attaches the fixed CBC test to the order, using this module's name for the mapping.
        xAstmUtil.mapTest( astm, astmOrder, m_module.module_name, new xAstmTestInfo( astm ) {
            c04_TestCode = "CBC",
            c02_TestName = "Complete Blood Count",
        } );

        astmOrder.f06_Priorities.Add( "R" );

        astmOrder.f12_ActionCode = "N";
        astmOrder.f16_SpecimenDescriptor.c01_SpecimenType = "BLD";
        astmOrder.f23_ResultsReportTimestamp = run_date;
        astmOrder.f26_RecordType = "F";

        // Every element under smpresults that has child elements becomes a candidate whose n, u,
        // v, h, l, r and f child texts are read, with an empty string for any that is absent.
        var datargs = from arg in dataFromString.Descendants( "smpresults" ).Descendants()
                        where arg.HasElements
                        select new {
                            n = ( arg.Elements( "n" ).FirstOrDefault() == null ) ? string.Empty : (string)arg.Elements( "n" ).FirstOrDefault().Value,
                            u = ( arg.Elements( "u" ).FirstOrDefault() == null ) ? string.Empty : (string)arg.Elements( "u" ).FirstOrDefault().Value,
                            v = ( arg.Elements( "v" ).FirstOrDefault() == null ) ? string.Empty : (string)arg.Elements( "v" ).FirstOrDefault().Value,
                            h = ( arg.Elements( "h" ).FirstOrDefault() == null ) ? string.Empty : (string)arg.Elements( "h" ).FirstOrDefault().Value,
                            l = ( arg.Elements( "l" ).FirstOrDefault() == null ) ? string.Empty : (string)arg.Elements( "l" ).FirstOrDefault().Value,
                            r = ( arg.Elements( "r" ).FirstOrDefault() == null ) ? string.Empty : (string)arg.Elements( "r" ).FirstOrDefault().Value,
                            f = ( arg.Elements( "f" ).FirstOrDefault() == null ) ? string.Empty : (string)arg.Elements( "f" ).FirstOrDefault().Value,
                        };

        int sequence = 1;
        foreach ( var item in datargs ) {
            xAstmResult astmResult = new xAstmResult( astm );
            // Only entries that mapResult accepts for this module are added. Sequence numbers
            // therefore stay consecutive among added results, with no gaps for skipped codes.
            if ( xAstmUtil.mapResult( astm, astmResult, m_module.module_name, new xAstmTestInfo( astm ) {
                c04_TestCode = item.n,
            } ) ) {
                //If result is a valid result translation exists.
                astmOrder.Results.Add( astmResult );
                astmResult.f02_SequenceNr = sequence++;
                // The r text is copied as the first abnormal flag, except that an empty r becomes
                // "N".
                switch ( item.r ) {
                case "H":
                    astmResult.f07_ResultAbnormal.Add( "H" );
                    break;
                case "L":
                    astmResult.f07_ResultAbnormal.Add( "L" );
                    break;
                case "":
                    astmResult.f07_ResultAbnormal.Add( "N" );
                    break;
                default:
                    astmResult.f07_ResultAbnormal.Add( item.r );
                    break;
                }
                // An empty value is reported as "----" with no f flag; otherwise the value is
                // stored and f is appended as a second abnormal entry.
                if ( item.v == "" ) {
                    astmResult.f04_ResulValues.Add( "----" );
                }
                else {
                    astmResult.f04_ResulValues.Add( item.v );
                    astmResult.f07_ResultAbnormal.Add( item.f );
                }
                // A reference range is added only when at least one limit is present.
                if ( item.l != "" || item.h != "" ) {
                    astmResult.f06_ReferenceRanges.Add(
                        new xAstmRefRange( astm ) {
                            c01_Hi = item.h,
                            c01_Lo = item.l,
                        } );
                }
                astmResult.f09_ResultStatus = "F";
                // Each result's start time is the run date already set as the order's report
                // timestamp.
                astmResult.f12_StartedTimestamp = astmOrder.f23_ResultsReportTimestamp;
            }
        }

        PacketBuffer pb = new PacketBuffer();
        astm.Serialize( pb );

        return pb;
    }

    /// <summary>
    /// Holds the ids chosen from smpinfo. lotNo is assigned only for controls and stays null for
    /// patient samples, which never read it.
    /// </summary>
    private class Identifiers {
        public string mrn { get; set; }
        public string labNo { get; set; }
        public string specimenId { get; set; }
        public string lotNo { get; set; }
    }

    /// <summary>
    /// Upper-cased params pick the source of each id. For example, labno "seq" selects the SEQ
    /// value, and an unknown or missing choice yields an empty string. Only labno and specimenid
    /// accept SEQ, and lotno defaults to ID.
    /// </summary>
    Identifiers returnIdentifiers( XElement allData, bool isControl ) {
        //Get Id number and format, assign to various places

        string id = returnNodeValue( allData, "smpinfo", "ID" );
        string id2 = returnNodeValue( allData, "smpinfo", "ID2" );
        string sampleSeq = returnNodeValue( allData, "smpinfo", "SEQ" );

        Identifiers retVal = new Identifiers();
        switch ( m_params.ParamString( "mrn", "" ).ToUpper() ) {
        case "ID":
            retVal.mrn = id;
            break;
        case "ID2":
            retVal.mrn = id2;
            break;
        default:
            retVal.mrn = String.Empty;
            break;
        }

        switch ( m_params.ParamString( "labno", "" ).ToUpper() ) {
        case "ID":
            retVal.labNo = id;
            break;
        case "ID2":
            retVal.labNo = id2;
            break;
        case "SEQ":
            retVal.labNo = sampleSeq;
            break;
        default:
            retVal.labNo = String.Empty;
            break;
        }

        switch ( m_params.ParamString( "specimenid", "" ).ToUpper() ) {
        case "ID":
            retVal.specimenId = id;
            break;
        case "ID2":
            retVal.specimenId = id2;
            break;
        case "SEQ":
            retVal.specimenId = sampleSeq;
            break;
        default:
            retVal.specimenId = String.Empty;
            break;
        }

        if ( isControl )
            switch ( m_params.ParamString( "lotno", "ID" ).ToUpper() ) {
            case "ID":
                retVal.lotNo = id;
                break;
            case "ID2":
                retVal.lotNo = id2;
                break;
            default:
                retVal.lotNo = String.Empty;
                break;
            }

        return retVal;
    }

    /// <summary>
    /// In None it waits for beginCksm and trims any bytes before it. In Start it waits for endCksm
    /// and the "--&gt;" after it, then extracts the XML, validates the header and trailer, checks
    /// the checksum, optionally acks, and clears the buffer.
    /// </summary>
    public eAstm1381ParseResult GetFrame( out String xml_ ) {
        xml_ = String.Empty;
        eAstm1381ParseResult retval = eAstm1381ParseResult.NO_DATA_RETURNED;

        lock ( Buffer.SyncRoot ) {
            switch ( parseState ) {
            case xParseState.None: {
                    int index = Buffer.GetPatternPosition( beginCksm, Encoding.UTF8 );
                    if ( index < 0 ) {
                        return eAstm1381ParseResult.NO_DATA_RETURNED;
                    }

                    if ( index != 0 ) {
                        Buffer.RemoveRange( 0, index );
                    }

                    parseState = xParseState.Start;
                    retval = eAstm1381ParseResult.NO_DATA_RETURNED;
                    // Falls through at once, so a frame that arrives whole in one chunk completes
                    // in the same call.
                    goto case xParseState.Start;
                }
            case xParseState.Start: {
                    //Start parsing header until complete msg is in buffer
                    int index = Buffer.GetPatternPosition( endCksm, Encoding.UTF8 );
                    if ( index < 0 ) {
                        // With no end marker after more than 15000 bytes, everything is dropped
                        // and the search restarts.
                        if ( Buffer.Length > 15000 ) {
                            m_log.Error( "Buffer Overflow" );
                            Buffer.Clear();
                            parseState = xParseState.None;
                        }
                        break;
                    }

                    // The search for "-->" starts at the end marker; adding 3 moves index2 past
                    // it, so the returned XML includes the closing marker.
                    int index2 = Buffer.GetPatternPosition( index, "-->", Encoding.UTF8 );
                    if ( index2 < 0 ) {
                        break;
                    }

                    index2 = index2 + 3;

                    m_log.Debug2( "Complete Message Received" );
                    m_log.Debug4( Buffer.GetRangeCopyAsString( 0, Buffer.Length ) );

                    // Normally 0, because the None state trimmed any bytes before beginCksm.
                    int xmlStart = Buffer.GetPatternPosition( beginCksm, Encoding.UTF8 );
                    xml_ = Buffer.GetRangeCopyAsString( xmlStart, index2 - xmlStart );

                    int beginMsgP = Buffer.GetPatternPosition( beginMsg, Encoding.UTF8 );
                    int endChkmIdx = Buffer.GetPatternPosition( endCksm, Encoding.UTF8 );
                    // The checksummed span starts at beginMsg and is endChkmIdx - 25 bytes long;
                    // for example, an end marker at 125 gives 100 bytes. A missing beginMsg, a
                    // negative length or a span past the buffer end discards the frame.
                    int msgLength = endChkmIdx - 25;
                    if ( beginMsgP < 0 || msgLength < 0 || beginMsgP + msgLength > Buffer.Length ) {
                        return DiscardFrame();
                    }

                    // Up to 20 characters from beginMsg are split on ':'. For example,
                    // "<!--:Begin:Msg:7:1:-->" gives element 3 as "7", which is echoed in the ack,
                    // and element 4 as "1"; any element 4 other than "0" triggers an ack.
                    String bMsgStr = Buffer.GetRangeCopyAsString( beginMsgP, Math.Min( 20, Buffer.Length - beginMsgP ) );
                    String[] beginMsgBits = bMsgStr.Split( ':' );

                    // The trailer is split on ':', and elements 4 and 5 must parse as integers.
                    // For example, "<!--:End:Chksum:1:200:57:-->" gives 200 and 57.
                    string cMsgStr = Buffer.GetRangeCopyAsString( index, index2 - index );
                    string[] endMsgBits = cMsgStr.Split( ':' );

                    int endChk1, endChk2;
                    if ( beginMsgBits.Length < 5 || endMsgBits.Length < 6
                        || !int.TryParse( endMsgBits[4], out endChk1 )
                        || !int.TryParse( endMsgBits[5], out endChk2 ) ) {
                        return DiscardFrame();
                    }

                    string msgLessForEndChksum = Buffer.GetRangeCopyAsString( beginMsgP, msgLength );
                    Byte chk1, chk2;

                    // Feeding the two received values through the same running-sum steps leaves
                    // chk2 at zero when they match. The result is only logged, so a bad checksum
                    // does not reject the frame.
                    CalcCheckSum( msgLessForEndChksum, out chk1, out chk2 );

                    chk1 += (Byte)endChk1;
                    chk2 += chk1;

                    chk1 += (Byte)endChk2;
                    chk2 += chk1;

                    if ( chk2 != 0 ) {
                        m_log.Debug4( "Bad Checksum" );
                    }
                    else {
                        m_log.Debug4( "Good Checksum" );
                    }

                    // The ack repeats the frame layout: a begin marker, an ack line echoing the
                    // message id, and an end marker holding that line's two checksums. It is
                    // written to m_ResourceUid.
                    if ( beginMsgBits[4] != "0" ) {
                        PacketBuffer packet = new PacketBuffer();
                        packet.WriteString( "<!--:Begin:Chksum:1:-->\n" );

                        string resMsg = "<!--:Ack:Msg:" + beginMsgBits[3] + ":0:-->\n";
                        CalcCheckSum( resMsg, out chk1, out chk2 );
                        packet.WriteString( resMsg );

                        string resEnd = "<!--:End:Chksum:1:" + chk1.ToString() + ":" + chk2.ToString() + ":-->\n";
                        packet.WriteString( resEnd );

                        WriteDataToConnector( m_ResourceUid, packet );
                    }
                    // Clears the entire buffer, including any bytes after the frame's closing
                    // marker.
                    Buffer.Clear();

                    retval = eAstm1381ParseResult.COMPLETE_MSG_RETURNED;
                    parseState = xParseState.None;

                    break;
                }
            }
            return retval;
        }
    }

    /// <summary>
    /// Taking the lock again is allowed because C# locks are reentrant on the same thread, so this
    /// can be called from inside GetFrame.
    /// </summary>
    private eAstm1381ParseResult DiscardFrame() {
        lock ( Buffer.SyncRoot ) {
            m_log.Error( "Malformed Message" );
            Buffer.Clear();
            parseState = xParseState.None;
        }
        return eAstm1381ParseResult.NO_DATA_RETURNED;
    }

    /// <summary>
    /// Only appends the bytes; they are not parsed until GetFrame runs.
    /// </summary>
    public void AppendData( PacketBuffer pb_ ) {
        Buffer.Write( pb_.RawUnsafeBuffer, pb_.Length );
    }

    /// <summary>
    /// Converts CRLF and lone CR to LF, then keeps two byte sums that wrap modulo 256, with c1
    /// seeded at 10. Each character's low byte is added to c1 and c1 to c2, and the method returns
    /// c1 and c2 + 10. For "A" (65): c1 = 75, c2 = 75, giving 75 and 85.
    /// </summary>
    public void CalcCheckSum( string msg, out byte checksum1, out byte checksum2 ) {
        byte c1 = 10;
        byte c2 = 0;

        msg = msg.Replace( "\r\n", "\n" );
        msg = msg.Replace( "\r", "\n" );

        for ( int i = 0; i < msg.Length; i++ ) {
            c1 += (byte)msg[i];
            c2 += c1;
        }
        checksum1 = c1;
        checksum2 = (byte)( c2 + 10 );
    }

    /// <summary>
    /// Dynamic dispatch chooses the HandleMessage overload by the runtime type; a type without a
    /// matching overload throws RuntimeBinderException.
    /// </summary>
    public override void ReceiveMessage( xmIMessage xm_ ) {
        HandleMessage( (dynamic)xm_ );
    }
    
    /// <summary>
    /// Replies to the parent with this module's identity, reported as a cell counter.
    /// </summary>
    private void HandleMessage( xmDeviceInfoReq xm_ ) {
        var respMsg = new xmDeviceInfoAvailable( ModuleUid );
        respMsg.DevInfo = new DeviceInfo() {
            DeviceUid = ModuleUid,
            DeviceType = kvDeviceType.CellCounter,
            DeviceName = ModuleName,
            DeviceDesc = m_module.description
        };
        PostToParent( respMsg );
    }

    /// <summary>
    /// xmRun starts the resource connection, and routed wire messages sent to this module are
    /// ignored.
    /// </summary>
    private void HandleMessage( xmRun xm_ ) { ConnectToResource(); }
    private void HandleMessage( xmRoutedWireMessage xm_ ) { }
}

/// <summary>
/// None means the scanner is looking for a frame start; Start means the start was found and it is
/// waiting for the end marker.
/// </summary>
public enum xParseState {
    None = 0,
    Start,
}




}
