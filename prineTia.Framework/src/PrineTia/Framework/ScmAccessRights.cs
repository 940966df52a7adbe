/*
 * Holds rights requested when opening the Windows service control manager. They combine as flags.
 */
using System;

namespace prineTia.Framework
{
    [Flags]
    public enum ScmAccessRights
    {
        Connect              = 1,
        CreateService        = 2,
        EnumerateService     = 4,
        Lock                 = 8,
        QueryLockStatus      = 16,
        ModifyBootConfig     = 32,
        StandardRightsRequired = 983040,
        /// <summary>
        /// Worked value: 983040 | 1 | 2 | 4 | 8 | 16 | 32 = 983103, hex 0xF003F.
        /// </summary>
        AllAccess            = (StandardRightsRequired | Connect | CreateService | EnumerateService | Lock | QueryLockStatus | ModifyBootConfig),
    }
}
