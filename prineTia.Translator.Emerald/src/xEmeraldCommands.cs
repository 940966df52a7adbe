/*
 * Holds the protocol's string constants. xEmeraldCommands lists the first items that getCommand
 * recognises. xEmeraldMode lists the mode values that Generate_xAstm compares, where only NORMAL
 * selects the patient layout and every other mode uses the lot layout.
 */
namespace prineTia.Translator.Emerald
{
    /// <summary>
    /// Emerald Communications Commands
    /// </summary>
    public static class xEmeraldCommands
    {
        public const string None = "";
        public const string FrameHeader = "EMERALD";
        public const string Connect = "CONNECT";
        public const string Results_Ready = "RESULT_READY";
        public const string Calibration = "CALIBRATION";
        public const string Result = "RESULT";
        public const string EndResult = "END_RESULT";
        public const string EndCalibration = "END_CALI";
    }
    public static class xEmeraldMode
    {
        public const string Normal = "NORMAL";
        public const string Calibration = "CALIBRATION";
        public const string QC = "AC";
        public const string Precision = "REPEATABILITY";
    }
}
