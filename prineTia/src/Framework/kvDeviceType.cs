/*
 * Kinds of device or endpoint, covering instruments, printers, hosts, fax, portals, servers and
 * file IO.
 */
namespace prineTia.Framework
{
    /// <summary>
    /// Byte-backed; Fax is 8 and ReportPortal, the last member, is 22, so a new member appended
    /// after it gets 23 without renumbering the rest.
    /// </summary>
    public enum kvDeviceType : byte
    {
        None,
        Instrument,
        LabelPrinter,
        GraphicsPrinter,
        HostOrders,

        HostResults,
        HostADT,
        HostBilling,
        Fax,
        ReferenceLab,

        Passthrough,
        DebugDevice,
        DataServer,
        EmailServer,
        xPortalServer,

        xPortalClient,
        FileIO,
        WebPortalClient,
        WebPortalServer,
        OutBoundOrders,

        InBoundResults,
        MicroInstrument,
        ReportPortal

    }
}
