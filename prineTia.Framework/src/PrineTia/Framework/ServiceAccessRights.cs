/*
 * Holds rights requested when opening one Windows service. They are combined as flags and passed
 * to the service control manager.
 */
using System;

namespace prineTia.Framework
{
    [Flags()]
    public enum ServiceAccessRights
    {
        QueryConfig         =   1,
        ChangeConfig        =   2,
        QueryStatus         =   4,
        EnumerateDependants =   8,
        Start               =  16,
        Stop                =  32,
        PauseContinue       =  64,
        Interrogate         = 128,
        UserDefinedControl  = 256,
        /// <summary>
        /// Delete is bit 0x10000, one of the four bits inside StandardRightsRequired (0xF0000).
        /// </summary>
        Delete              = 65536,
        StandardRightsRequired = 983040,
        /// <summary>
        /// Delete is not listed, but 983040 already contains its bit. So AllAccess = 983040 | 511 =
        /// 983551 (0xF01FF) still includes Delete.
        /// </summary>
        AllAccess = (StandardRightsRequired |
        QueryConfig         |
        ChangeConfig        |
        QueryStatus         |
        EnumerateDependants |
        Start               |
        Stop                |
        PauseContinue       |
        Interrogate         |
        UserDefinedControl)
    }
}
