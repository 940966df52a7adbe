/*
 * Holds an acknowledgement flag, a control id and a data string.
 */
namespace prineTia.Translator.LabelPrinter
{
    public class oHL7Results
    {
        public bool ack;
        public string controlID;
        public string data;
    }
}
