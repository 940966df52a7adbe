/*
 * Byte-backed event sources, from portal and host through printer, None at zero.
 */
namespace prineTia.Framework
{
    public enum kvEventType : byte
    {
        None,
        Portal,
        Host,
        Instrument,
        Fax,
        Email,
        Printer
    }
}
