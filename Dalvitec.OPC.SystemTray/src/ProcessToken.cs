/*
 * Switches one named privilege on or off in the current process's access token through Win32 calls
 * in advapi32 and kernel32. EnablePrivilege and DisablePrivilege both go through
 * InternalEnablePrivilege. It opens the token, looks up the privilege's LUID, writes a one-entry
 * TOKEN_PRIVILEGES into unmanaged memory and passes it to AdjustTokenPrivileges. Failed Win32
 * calls are reported as false rather than as exceptions. Once the token handle and the buffer have
 * been obtained, each is released on every path.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;

namespace Dalvitec.OPC.SystemTray
{
    internal class ProcessToken
    {
        /// <summary>
        /// The two 32-bit halves of the identifier that LookupPrivilegeValue fills in. They are
        /// only copied into the privilege array, never used as one value.
        /// </summary>
        private struct LUID
        {
            internal Int32 LowPart;
            internal Int32 HighPart;
        }
        /// <summary>
        /// Matches the Win32 TOKEN_PRIVILEGES layout with room for exactly one entry: the count,
        /// then the LUID's low part, high part and attribute flags as three inline ints, 16 bytes
        /// in all.
        /// </summary>
        private struct TOKEN_PRIVILEGES
        {
            internal Int32 PrivilegeCount;

            /// <summary>
            /// The array must hold exactly those three values in that order for the marshalled
            /// bytes to line up with one privilege entry.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            internal Int32[] Privileges;
        }

        [DllImport("advapi32.dll", 
            SetLastError = true, 
            CharSet = CharSet.Auto)]
        private static extern bool LookupPrivilegeValue(string lpSystemName, 
                                                        string lpName,
                                                        ref LUID lpLuid);

        [DllImport("advapi32", 
            SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern Int32 OpenProcessToken(IntPtr ProcessHandle, 
                                                     Int32 DesiredAccess, 
                                                     ref IntPtr TokenHandle);

        [DllImport("advapi32.dll", 
            SetLastError = true, 
            CharSet = CharSet.Auto)]
        private static extern Int32 AdjustTokenPrivileges(IntPtr TokenHandle,
                                                          Int32 DisableAllPrivileges, 
                                                          IntPtr NewState, 
                                                          Int32 BufferLength,
                                                          IntPtr PreviousState, 
                                                          ref Int32 ReturnLength);
        
        [DllImport("kernel32", 
            SetLastError = true), 
            SuppressUnmanagedCodeSecurity]
        private static extern bool CloseHandle(IntPtr handle);

        private const Int32 TOKEN_QUERY            = 0x00000008;
        private const Int32 TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        /// <summary>
        /// Attribute that switches the privilege on. Disabling sends 0 in its place.
        /// </summary>
        private const Int32 SE_PRIVILEGE_ENABLED   = 0x00000002;

        public static bool EnablePrivilege(string privilegeName)
        {
            return InternalEnablePrivilege(privilegeName, true);
        }
        
        public static bool DisablePrivilege(string privilegeName)
        {
            return InternalEnablePrivilege(privilegeName, false);
        }

        /// <summary>
        /// Compared with the last Win32 error after AdjustTokenPrivileges to tell full success from
        /// a call that returned nonzero but assigned nothing.
        /// </summary>
        private const Int32 ERROR_SUCCESS = 0;

        /// <summary>
        /// Enables or disables one privilege of this process's token; false when the token can't be
        /// opened, the privilege is unknown or not held.
        /// </summary>
        private static bool InternalEnablePrivilege(string privilegeName, bool enable)
        {
            IntPtr token = IntPtr.Zero;
            // A zero return means the token could not be opened. The handle then stays
            // IntPtr.Zero, so returning before the try leaves nothing to close.
            if (OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref token) == 0)
            {
                return false;
            }

            try
            {
                var luid = new LUID();
                // A null system name looks the privilege up on the local machine. An unknown
                // privilege name makes this false.
                if (!LookupPrivilegeValue(null, privilegeName, ref luid))
                {
                    return false;
                }

                // One entry, so the count is 1. For example, enabling gives {low, high, 2} and
                // disabling gives {low, high, 0}.
                var privileges = new TOKEN_PRIVILEGES
                {
                    PrivilegeCount = 1,
                    Privileges = new[] { luid.LowPart, luid.HighPart, enable ? SE_PRIVILEGE_ENABLED : 0 }
                };
                var size = Marshal.SizeOf(privileges);
                var newState = Marshal.AllocHGlobal(size);
                try
                {
                    // fDeleteOld is false because the freshly allocated buffer holds no earlier
                    // structure to release.
                    Marshal.StructureToPtr(privileges, newState, false);
                    // PreviousState is passed as null, so no previous state is written back. This
                    // length is only the required out argument.
                    int returnLength = 0;
                    // AdjustTokenPrivileges succeeds even when the privilege is not held, and then
                    // sets ERROR_NOT_ALL_ASSIGNED.
                    return AdjustTokenPrivileges(token, 0, newState, size, IntPtr.Zero, ref returnLength) != 0
                        && Marshal.GetLastWin32Error() == ERROR_SUCCESS;
                }
                finally
                {
                    // Frees the buffer whether or not the adjustment succeeded.
                    Marshal.FreeHGlobal(newState);
                }
            }
            finally
            {
                // Reached on every path after the token opened, including the early false for an
                // unknown privilege.
                CloseHandle(token);
            }
        }
    }
}
