/*
 * The serial-line connector's panel (ClientSerial): the port and line settings it reads.
 */
namespace prineTia.Framework
{
    public class xSerialParamsWidget : xParamsPanel
    {
        public xSerialParamsWidget() : base("Connector")
        {
            // No default: port_name is required for ClientSerial, so Accept refuses a blank one.
            AddText("Port Name", "port_name");
            AddText("Baud Rate", "baud_rate", "9600");
            // AddChoice selects the first item, so a new module starts with 8 data bits, no
            // parity, one stop bit and no flow control.
            AddChoice("Data Bits", "data_bits", "8", "7");
            AddChoice("Parity", "parity", "None", "Odd", "Even", "Mark", "Space");
            AddChoice("Stop Bits", "stop_bits", "One", "Two", "OnePointFive");
            AddChoice("Flow Control", "flow_control", "none", "xon-xoff", "rts", "rts-xon-xoff");
            AddLogLevel();
        }
    }
}
