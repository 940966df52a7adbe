/*
 * The module editor's panel for an instrument: the delay before an ACK (ms; 500 when empty).
 */
namespace prineTia.Framework
{
    public class xInstrumentParamsWidget : xParamsPanel
    {
        public xInstrumentParamsWidget(ConfigDb db_, InstallDb dbi_) : base("Instrument")
        {
            AddText("ACK Delay (ms)", "ack_delay");
        }
    }
}
