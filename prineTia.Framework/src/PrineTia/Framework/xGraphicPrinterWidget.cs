/*
 * The report-printer connector's panel (GraphicPrint); no code reads more than its log level.
 */
namespace prineTia.Framework
{
    public class xGraphicPrinterWidget : xParamsPanel
    {
        public xGraphicPrinterWidget() : base("Connector")
        {
            AddLogLevel();
        }
    }
}
