using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Dalvitec.OPC.SystemTray
{
    internal partial class ProcessToken
    {
        private const Int32 ERROR_SUCCESS = 0;

        /// <summary>
        /// Enables or disables one privilege of this process's token; false when the token can't be
        /// opened, the privilege is unknown or not held.
        /// </summary>
        private static bool InternalEnablePrivilege(string privilegeName, bool enable)
        {
            IntPtr token = IntPtr.Zero;
            if (OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref token) == 0)
            {
                return false;
            }

            try
            {
                var luid = new LUID();
                if (!LookupPrivilegeValue(null, privilegeName, ref luid))
                {
                    return false;
                }

                var privileges = new TOKEN_PRIVILEGES
                {
                    PrivilegeCount = 1,
                    Privileges = new[] { luid.LowPart, luid.HighPart, enable ? SE_PRIVILEGE_ENABLED : 0 }
                };
                var size = Marshal.SizeOf(privileges);
                var newState = Marshal.AllocHGlobal(size);
                try
                {
                    Marshal.StructureToPtr(privileges, newState, false);
                    int returnLength = 0;
                    // AdjustTokenPrivileges succeeds even when the privilege is not held, and then
                    // sets ERROR_NOT_ALL_ASSIGNED.
                    return AdjustTokenPrivileges(token, 0, newState, size, IntPtr.Zero, ref returnLength) != 0
                        && Marshal.GetLastWin32Error() == ERROR_SUCCESS;
                }
                finally
                {
                    Marshal.FreeHGlobal(newState);
                }
            }
            finally
            {
                CloseHandle(token);
            }
        }
    }
}
