/*
 * The label-printer connector's panel (PrintRaw); no code reads more than its log level.
 */
namespace prineTia.Framework
{
    public class xPrintRawParamsWidget : xParamsPanel
    {
        public xPrintRawParamsWidget() : base("Connector")
        {
            AddLogLevel();
        }
    }
}
