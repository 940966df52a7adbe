/*
 * Turns comma-separated blood-count records from the analyzer into ASTM packets and forwards them.
 * Incoming bytes collect in xCD1800ParseState, which cuts out one STX…ETX frame per data message
 * and checks its two-hex-digit checksum. The translator replies Ack or Nak on the opened resource,
 * splits the frame into fields numbered by eCD18Fields, and builds an ASTM patient, an order and
 * one result per row of the unit table. The packet goes to each configured route, wrapped as a
 * tunnel or a results message depending on the route's device_type, and also to the data server.
 * InitializeTranslator must run before data arrives, because it fills both the test list and the
 * route list.
 */
using System;
using System.Collections.Generic;
using prineTia.Framework;

namespace prineTia.Translator.CD1800
{


public class QuaritoCD1800 : xTranslatorBase
{
    /// <summary>
    /// Each row holds a field id, the ASTM test code, then four (shift, mul, units) triples, one
    /// for each instrument units set 1–4 chosen by the Units_Set field. Row order fixes the result
    /// sequence numbers.
    /// </summary>
    private static object[][] tests = new object[][]
    {
    new object[] {eCD18Fields.WBC_Count,     "WBC"  , 0.1, 1.0, "k/uL",   0.1, 1.0, "G/L", 0.1, 1.0, "G/L",   0.1, 1.0, "10E9/L" }, 
    new object[] {eCD18Fields.LYM_Count,     "LYM#" , 0.1, 1.0, "k/uL",   0.1, 1.0, "G/L", 0.1, 1.0, "G/L",   0.1, 1.0, "10E9/L" }, 
    new object[] {eCD18Fields.MID_Count,     "MID#" , 0.1, 1.0, "k/uL",   0.1, 1.0, "G/L", 0.1, 1.0, "G/L",   0.1, 1.0, "10E9/L" }, 
    new object[] {eCD18Fields.GRAN_Count,    "GRAN#", 0.1, 1.0, "k/uL",   0.1, 1.0, "G/L", 0.1, 1.0, "G/L",   0.1, 1.0, "10E9/L" }, 
    new object[] {eCD18Fields.RBC_Count,     "RBC"  , 0.01,1.0, "k/uL",   0.01,1.0, "G/L", 0.01,1.0, "G/L",   0.01,1.0, "10E9/L" }, 
    new object[] {eCD18Fields.HGB_Value,     "HGB"  , 0.1, 1.0, "g/dL",   1.0, 1.0, "g/L", 0.1, 0.6206, "mmol/L",1.0, 1.0, "g/L" }, 
    new object[] {eCD18Fields.HCT_Value,     "HCT"  , 0.1, 1.0, "%",      0.001,1.0, "L/L", 0.001,1.0, "L/L",   0.1, 1.0, "%" }, 
    new object[] {eCD18Fields.MCV_Value,     "MCV"  , 0.1, 1.0, "fl",     0.1, 1.0, "fl",  0.1, 1.0, "fl",    0.1, 1.0, "fl" }, 
    new object[] {eCD18Fields.MCH_Value,     "MCH"  , 0.1, 1.0, "pg",     0.1, 1.0, "pg",  0.01,0.6206, "fmol",  0.1, 1.0, "pg" }, 
    new object[] {eCD18Fields.MCHC_Value,    "MCHC" , 0.1, 1.0, "g/dL",   1.0, 1.0, "g/L", 0.01,0.6206, "mmol/L",1.0, 1.0, "g/L" }, 
    new object[] {eCD18Fields.RDW_Value,     "RDW"  , 0.1, 1.0, "%",      0.1, 1.0, "%",   0.1, 1.0, "%",     0.1, 1.0, "%" }, 
    new object[] {eCD18Fields.PLT_Count,     "PLT"  , 1.0, 1.0, "K/uL",   1.0, 1.0, "G/L", 1.0, 1.0, "G/L",   1.0, 1.0, "10E9/L" }, 
    new object[] {eCD18Fields.MPV_Value,     "MPV"  , 0.1, 1.0, "fL",     0.1, 1.0, "fL",  0.1, 1.0, "fL",    0.1, 1.0, "fL" }, 
    new object[] {eCD18Fields.PCT_Value,     "PCT"  , 0.01,1.0, "%",      0.1, 1.0, "mL/L",0.1, 1.0, "mL/L",  0.01,1.0, "%" }, 
    new object[] {eCD18Fields.PDW_Value,     "PDW"  , 0.1, 1.0, "10(GSD)",0.1, 1.0, "10(GSD)", 0.1, 1.0, "10(GSD)", 0.1, 1.0, "10(GSD)" }, 

    new object[] {eCD18Fields.LYM_pct_Value, "LYM%"      , 0.1, 1.0, "%",      0.1, 1.0, "%",   0.1, 1.0, "%",     0.1, 1.0, "%" }, 
    new object[] {eCD18Fields.MID_pct_Value,"MID%"      , 0.1, 1.0, "%",      0.1, 1.0, "%",   0.1, 1.0, "%",     0.1, 1.0, "%" }, 
    new object[] {eCD18Fields.GRAN_pct_Value,"GRAN%"     , 0.1, 1.0, "%",      0.1, 1.0, "%",   0.1, 1.0, "%",     0.1, 1.0, "%" }, 

    };


/// <summary>
/// All setup is deferred to InitializeTranslator; the constructor only hands its arguments to the
/// base.
/// </summary>
public QuaritoCD1800(xModule module_, xParamDictionary params_, IPluginActivator activator_)
:base(module_, params_, activator_)
{
    
}

protected override void InitializeTranslator()
{
    // Converts the static table into typed tuples so Generate_xAstm can index unit sets without
    // casting.
    foreach (object[] item in tests) {
        List<CD18UnitSet> us=new List<CD18UnitSet>();
        // Starting at index 2 and stepping by 3 reads one triple per pass, so a 14-element row
        // yields four unit sets from indices 2, 5, 8 and 11.
        for (int i = 2; i < item.Length; i+=3)
        {
            us.Add(new CD18UnitSet
            {
                shift = (double)item[i+0],
                mul   = (double)item[i+1],
                units = (string)item[i+2],
            });
        }
        m_TestList.Add(new Tuple<eCD18Fields, string, List<CD18UnitSet>>((eCD18Fields)item[0], (string)item[1], us));
    }

    // HandleMessage(xmDataAvailable) loops over this list, so it stays null until this runs.
    m_Routes = ConfigDb.Instance.GetDestinationRoutesFor(ModuleName);
    m_log.Debug4("Found " + m_Routes.Count.ToString() + " Routes");
    foreach (var route in m_Routes)
    {
        m_log.Debug4(route.module_name);
    }
}


protected override void DestroyTranslator()
{
    
}

/// <summary>
/// Stays Guid.Empty until xmResourceOpen arrives; every Ack or Nak is written to this uid.
/// </summary>
Guid m_ResourceUid = Guid.Empty;
/// <summary>
/// Holds unconsumed bytes between xmDataAvailable messages, so a frame split across several reads
/// can still be completed.
/// </summary>
xCD1800ParseState m_ps = new xCD1800ParseState();


private List<xModule> m_Routes=null;
/// <summary>
/// Equals the highest eCD18Fields value, CRC; a record is converted only if it yields exactly this
/// many fields.
/// </summary>
private const int CD1800_field_count = 75;
List<Tuple< eCD18Fields, String, List<CD18UnitSet>>> m_TestList= new List<Tuple< eCD18Fields, String, List<CD18UnitSet>>>();



private Boolean ParseNative(xAstm1381Frame frame_, Dictionary<eCD18Fields, String> messageData_)
{
    PacketBuffer pb;
            
        
    pb = frame_.Buffer;

    // Numbering from Message_Type = 1 ties the n-th comma-separated field to eCD18Fields value n;
    // for example, the 9th field becomes Specimen_ID.
    int FieldId = (int)eCD18Fields.Message_Type;
    pb.ReadPosition = 0;
    while (pb.AtEndOfStream == false)
    {
        String fld;
        if (!NextField(pb, out fld))
            break;

        // The ids only increase, so Add never meets a duplicate key.
        messageData_.Add((eCD18Fields)(FieldId++), fld.Trim());
   
    }

    return true;
}


/// <summary>
/// Reads from the current position up to the next unquoted comma. Double quotes toggle quoted mode
/// and are dropped, while commas inside quotes are kept, so `"a,b",c` yields `a,b` and then `c`. It
/// returns false only when called at end of stream. A comma that is the final byte ends the field
/// before it, so no empty trailing field is produced.
/// </summary>
private Boolean NextField(PacketBuffer pb_, out String field_)
{
    field_ = String.Empty;

    Boolean Quote = false;
    List<Byte> val = new List<Byte>();
    while (pb_.AtEndOfStream == false)
    {
        Byte b = pb_.ReadByte();
        switch (b)
        {
        case 0x22:
            Quote = !Quote;
            break;
    
        default:
            if (b == 0x2C)
            {
                if (!Quote)
                {
                    field_ = PacketEncoding.GetString(val);
                    return true;
                }
            }   
            val.Add(b);
            break;
        }

        // The last byte arrived without a closing comma, so what was gathered becomes the final
        // field.
        if (pb_.AtEndOfStream)
        {
            field_ = PacketEncoding.GetString(val);
            return true;
        }
    }

    return false;
}


private PacketBuffer Generate_xAstm(xAstm1381Frame frame_)
{
    Dictionary<eCD18Fields, String> fieldDict = new Dictionary<eCD18Fields, String>();

    var resp = ParseNative(frame_, fieldDict) ? eAstmControlChar.Ack : eAstmControlChar.Nak;

    // The reply goes out before the checks below, so a record those checks reject has already been
    // answered.
    WriteDataToConnector(m_ResourceUid, resp);

    // Only records with an empty first field continue. An empty frame adds no key at all, so this
    // indexer throws KeyNotFoundException outside the try.
    if (fieldDict[eCD18Fields.Message_Type] != String.Empty)
        return null;

    if (fieldDict.Count != CD1800_field_count)
        return null;

    // Any exception below, such as a bad Units_Set value, is logged and turns into a null return.
    try
    {
        xAstmStorage storage = new xAstmStorage();

        xAstmHeader hdr = storage.Header;
        hdr.f12_ProcessingID = "P";
        xAstmPatient astmpatient = new xAstmPatient(storage);
        hdr.Patients.Add(astmpatient);

        // Specimen_ID fills the practice id, the lab id and the order's specimen id.
        astmpatient.f03_PracticeId = fieldDict[eCD18Fields.Specimen_ID];
        astmpatient.f04_LabId = fieldDict[eCD18Fields.Specimen_ID];
        astmpatient.f06_Patient = new xAstmPatientInfo(storage) { c01_LastName = fieldDict[eCD18Fields.Specimen_Name] };
        astmpatient.f08_DOB = DateTime.MinValue;
        // When parsing fails, TryParse leaves DateTime.MinValue.
        DateTime.TryParse(fieldDict[eCD18Fields.Specimen_DOB], out astmpatient.f08_DOB);
        astmpatient.f09_Sex = fieldDict[eCD18Fields.Specimen_Sex];

        astmpatient.f14_Physicians.Add(new xAstmPhysicianInfo(storage) { c02_LastName = fieldDict[eCD18Fields.Dr_Name] });
        astmpatient.f36x_PatientType = "00";

        xAstmOrder order = new xAstmOrder(storage);
        astmpatient.Orders.Add(order);

        order.f03_SpecimenIds.Add(fieldDict[eCD18Fields.Specimen_ID]);
        order.f05_TestIds.Add(new xAstmTestInfo(storage) {c04_TestCode = "CBC" });
        order.f06_Priorities.Add("R");
        order.f12_ActionCode = "N";

        order.f16_SpecimenDescriptor.c01_SpecimenType = "BLD";
        // Date and time are joined with a space before parsing; when parsing fails the timestamp
        // is MinValue.
        DateTime.TryParse(fieldDict[eCD18Fields.Specimen_Date] + " " + fieldDict[eCD18Fields.Specimen_Time], out order.f23_ResultsReportTimestamp);
        order.f26_RecordType = "F";           

        int SeqId = 1;
        foreach (var res in m_TestList)
        {
            // Units_Set is 1-based, so "3" picks index 2, the third triple; for HGB that means
            // mmol/L with mul 0.6206. A non-number throws FormatException and a value outside 1–4
            // throws ArgumentOutOfRangeException, and the catch below handles both.
            CD18UnitSet us = res.Item3[int.Parse(fieldDict[eCD18Fields.Units_Set]) - 1];

            xAstmResult result = new xAstmResult(storage);
            order.Results.Add(result);

            // Sequence numbers run from 1 to 18 in table order.
            result.f02_SequenceNr = SeqId++;
            result.f03_TestIds.Add(new xAstmTestInfo(storage) { c04_TestCode = res.Item2 });
            double dVal;
            String sVal = fieldDict[res.Item1];
            if (Double.TryParse(sVal, out dVal))
            {
                // Shift scales the raw reading to its decimal value and mul converts units.
                dVal = dVal * us.shift * us.mul;
                
                // The number of decimals is log10(1/shift), so a shift of 0.1 gives "F1" and 1.0
                // gives "F0". Trace: HGB raw "145" under set 3 gives 145 × 0.1 × 0.6206 = 8.9987,
                // printed as "9.0" mmol/L.
                result.f04_ResulValues.Add(dVal.ToString("F" + ((us.shift > 0) ? Math.Log10(1.0/us.shift) : 0 ).ToString()));  
            }
            else
            {
                result.f04_ResulValues.Add("----");
            }
            result.f05_Units = us.units;
            // The abnormal flag is fixed at N whatever the value.
            result.f07_ResultAbnormal.Add("N");
            result.f09_ResultStatus = "F";
            result.f11_PerformingTech = fieldDict[eCD18Fields.Operator_ID];
            // Start and completion times both come from the specimen date and time.
            DateTime.TryParse(fieldDict[eCD18Fields.Specimen_Date] + " " + fieldDict[eCD18Fields.Specimen_Time], out result.f12_StartedTimestamp);
            result.f13_CompletedTimestamp = result.f12_StartedTimestamp;
        }


        var pb = new PacketBuffer();
        storage.Serialize(pb);
        return pb;
    }
    catch (Exception ex)
    {
        m_log.Error(ex.Message);
    }

    return null;
}


#region Quarito Messages
//==========================================================
//          QUARITO Messages
//==========================================================
public override void ReceiveMessage(xmIMessage xm_)
{
    // The cast to dynamic picks the HandleMessage overload by runtime type; a message type with no
    // overload makes the runtime binder throw.
    HandleMessage((dynamic)xm_);
}

#region ENGINE MESSAGES

private void HandleMessage(xmDeviceInfoReq xm_)
{
    xmDeviceInfoAvailable xmDeviceInfoAvailable = new xmDeviceInfoAvailable(ModuleUid);
    xmDeviceInfoAvailable.DevInfo = new DeviceInfo
    {
        DeviceUid = ModuleUid,
        DeviceType = kvDeviceType.ENGINE_PLUGIN,
        DeviceName = ModuleName,
        DeviceDesc = m_module.description,
    };

    PostToParent(xmDeviceInfoAvailable);


}

private void HandleMessage(xmRun xm_)
{
    // Asks the connector to open the resource; the uid comes back later in xmResourceOpen.
    m_Connector.Post(new xmOpenResource(ModuleUid));
}

// when a resource (com, tcp, file) is opened - a uid is provided

private void HandleMessage(xmResourceOpen xm_)
{
    m_ResourceUid = xm_.ResourceUid;
    m_log.Debug2("xmResourceOpen: " + m_ResourceUid.ToString());

}

// when a resource (com, tcp, file) is closed the registered resource should be cleared
private void HandleMessage(xmResourceClosed xm_)
{
    m_log.Debug2("xmResourceClosed: " + m_ResourceUid.ToString()); 
    // After this, Ack and Nak writes are addressed to Guid.Empty until another resource opens.
    m_ResourceUid = Guid.Empty;
}

#endregion

#region PLUGIN MESSAGES

/// <summary>
/// At most one frame is taken per call, so a second complete frame already buffered waits in m_ps
/// until the next data arrives.
/// </summary>
private void HandleMessage(xmDataAvailable xm_)
{
    m_ps.AppendData(xm_.Data);

    xAstm1381Frame frame;
    eAstm1381ParseResult rc = m_ps.GetFrame(out frame);
    // No complete frame yet; the bytes stay buffered for later calls.
    if (!((eAstm1381ParseResult)rc).Has(eAstm1381ParseResult.FRAME_FOUND))
        return;

    // GetFrame has already removed a corrupt frame from the buffer, so it is not parsed again; the
    // instrument gets Nak instead.
    if (((eAstm1381ParseResult)rc).Has(eAstm1381ParseResult.CORRUPT_FRAME))
    {
        m_log.Error("Frame checksum mismatch");
        WriteDataToConnector(m_ResourceUid, eAstmControlChar.Nak);
        return;
    }

    m_log.Debug1("Complete Message Received");
    m_log.Debug1(frame.Buffer.GetRangeCopyAsString(0, frame.Buffer.Length));
    
    var GeneratedXastm = Generate_xAstm(frame);
    // Rejected records and conversion errors forward nothing.
    if (GeneratedXastm == null)
        return;

    // wrap in tunnel and send
    var tunnel = new xwmTunnel
    {
        MessageUid = Guid.NewGuid(),
        SendingEntityUidType = kvKey.MODULE_UID,
        SendingEntityUid = ModuleUid,
        RecipientEntityUidType = kvKey.MODULE_UID,
        BlobType = kvKey.ASTM_PACKET,
        BinaryBlob = GeneratedXastm.GetRangeCopy(0, GeneratedXastm.Length)
    };

    // The tunnel and the results message each carry their own copy of the packet bytes.
    xwmResults results = new xwmResults
    {
        SendingEntityUidType = kvKey.ENGINE_UID,
        SendingEntityUid = ConfigDb.Instance.EngineUid, 
        RecipientEntityUidType = kvKey.DEVICE_UID,
        RecipientEntityUid = Guid.Empty,
        MessageUid = Guid.NewGuid(),
        SourceDeviceUid = ModuleUid,
        BlobType = kvKey.ASTM_PACKET,
        BinaryBlob = GeneratedXastm.GetRangeCopy(0, GeneratedXastm.Length)        
    };
    

    // A destination whose device_type parameter is "Tunnel" gets the tunnel wrapper; any other
    // destination gets the results message.
    foreach (var route in m_Routes)
    {
            xParamDictionary destParams = ConfigDb.Instance.ReadParams(route.module_type,route.module_subtype,route.module_name);
        m_log.Debug4("Checking for device_type tunnel on " + route.module_name);
        if (destParams.ParamString("device_type","None")=="Tunnel")
        {
            // RecipientEntityUid is set to this route before posting.
            tunnel.RecipientEntityUid = route.module_uid; 
            PostToParent(new xmRoutedWireMessage(ModuleUid, route.module_uid, tunnel));
        }
        else
        {
            PostToParent(new xmRoutedWireMessage(ModuleUid, route.module_uid, results));
        }
    }

    // The data server receives the results in addition to every route.
    PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid , results));
}

private void HandleMessage(xmError xm_)
{
    m_log.Error(xm_.Message);
}

#endregion
#endregion
}

/// <summary>
/// Describes one units choice for a test. Shift scales the raw value and also sets the printed
/// decimals, mul is an extra conversion factor, and units is the text placed in the ASTM result.
/// </summary>
public class CD18UnitSet
{
    public Double shift;
    public Double mul;
    public String units;
}


/// <summary>
/// Accumulates raw bytes and extracts STX…ETX frames, checking each frame's checksum.
/// </summary>
public class xCD1800ParseState
{   
    public PacketBuffer Buffer = new PacketBuffer();


    public eAstm1381ParseResult GetFrame(out xAstm1381Frame frame_)
    {
        frame_ = null;
        // Fewer than 4 bytes cannot hold STX, two checksum characters and ETX.
        if (Buffer.Length < 4) return eAstm1381ParseResult.NEED_MORE_DATA;

        int STX = Buffer.GetPatternPosition(xAstmUtil.ASTM_CONTROL_TO_BYTE(eAstmControlChar.Stx));
        if (STX < 0) return eAstm1381ParseResult.NEED_MORE_DATA;
        if (STX + 1 >= Buffer.Length) return eAstm1381ParseResult.NEED_MORE_DATA;

        // ETX is searched for only after the STX found above.
        int ETX = Buffer.GetPatternPosition(STX + 1, xAstmUtil.ASTM_CONTROL_TO_BYTE(eAstmControlChar.Etx));
        if (ETX < 0) return eAstm1381ParseResult.NEED_MORE_DATA;

        int FrameChecksumEnd = ETX - 1; // always 2 chars before ETX char
        int AstmFrameEnd = ETX; //always at ETX
        // The checksum is two hex characters: the high nibble at ETX-2 and the low nibble at
        // ETX-1.
        byte FrameChecksumValue = (byte)(xAstmUtil.HexCharToInt(Buffer[FrameChecksumEnd - 1]) * 16 + xAstmUtil.HexCharToInt(Buffer[FrameChecksumEnd]));

        // The checked data spans STX+1 through ETX-3. With STX at 0 and ETX at 10, the length is 9
        // - 2 - 0 = 7, covering bytes 1–7, and the checksum characters sit at 8 and 9.
        byte ActualChecksumOverData = xAstmUtil.ChecksumMod256(Buffer.RawUnsafeBuffer, STX + 1, FrameChecksumEnd - 2 - STX);

        eAstm1381ParseResult rc_ = 0;

        if (ActualChecksumOverData != FrameChecksumValue)
        {
            rc_ |= eAstm1381ParseResult.CORRUPT_FRAME;
        }

        // The copy spans STX+1 through ETX-1, so the two checksum characters end the frame body
        // and end up in the last parsed field.
        frame_ = new xAstm1381Frame(Buffer.GetRangeCopy(STX + 1, AstmFrameEnd - STX - 1), -1, eAstmControlChar.Etx, FrameChecksumValue);
        // Removes STX through ETX even when the checksum failed.
        Buffer.RemoveRange(STX, AstmFrameEnd - STX + 1);
        rc_ |= eAstm1381ParseResult.FRAME_FOUND;

        return rc_;
    }
    
    public void AppendData(PacketBuffer pb_)
    {
        // Appends the incoming packet's bytes after whatever is still buffered.
        Buffer.Write(pb_.RawUnsafeBuffer, pb_.Length);
    }
}

/// <summary>
/// Value n names the n-th comma-separated field. Spare entries keep the numbering continuous, and
/// CRC = 75 matches CD1800_field_count.
/// </summary>
enum eCD18Fields 
{
    None = 0,
    Message_Type = 1,
    Instrument_Type = 2,
    Serial_Number = 3,
    Sequence_Number = 4,
    Specimen_Type = 5,
    Operator_ID = 6,
    Specimen_Date = 7,
    Specimen_Time = 8,
    Specimen_ID = 9,
    Specimen_Name = 10,
    Specimen_Sex = 11,
    Specimen_DOB = 12,
    Dr_Name = 13,
    Collect_Date = 14,
    Collect_Time = 15,
    Comment = 16,

    WBC_Count = 17,
    Spare_18__ = 18,
    LYM_Count = 19,
    MID_Count = 20,
    GRAN_Count = 21,
    Spare_22__ = 22,

    RBC_Count = 23,
    HGB_Value = 24,
    HCT_Value = 25,
    MCV_Value = 26,
    MCH_Value = 27,
    MCHC_Value = 28,
    RDW_Value = 29,

    PLT_Count = 30,
    MPV_Value = 31,
    PCT_Value = 32,
    PDW_Value = 33,
    Spare_34__ = 34,

    LYM_pct_Value = 35,
    MID_pct_Value = 36,
    GRAN_pct_Value = 37,
    Spare_38__ = 38,
    Spare_39__ = 39,
    Spare_40__ = 40,

    R4_WBC_Flag = 41,
    GR3_WBC_Flag = 42,
    MR3_WBC_Flag = 43,
    MR2_WBC_Flag = 44,
    LR2_WBC_Flag = 45,
    R1_WBC_Flag = 46,
    R0_WBC_Flag = 47,
    Spare_48__ = 48,
    Spare_49__ = 49,
    Spare_50__ = 50,
    Spare_51__ = 51,
    Spare_52__ = 52,
    Spare_53__ = 53,
    Spare_54__ = 54,
    Spare_55__ = 55,
    Spare_56__ = 56,
    Spare_57__ = 57,
    Spare_58__ = 58,
    Spare_59__ = 59,
    Spare_60__ = 60,

    LRI_Flag = 61,
    URI_Flag = 62,
    WBC_Lower_Meniscus_Time = 63,
    WBC_Upper_Meniscus_Time = 64,
    RBC_Lower_Meniscus_Time = 65,
    RBC_Upper_Meniscus_Time = 66,
    Recount_RBC_Lower_MeniscusTime = 67,
    Recount_RBC_Upper_MeniscusTime = 68,
    Limits_Set = 69,
    Sample_Mode = 70,
    RBC_Metering_Fault_Flag = 71,
    WBC_Metering_Fault_Flag = 72,
    Sampling_Error_Incomplete_Aspiration_Flag = 73,
    Units_Set = 74,
    CRC = 75
}


}
