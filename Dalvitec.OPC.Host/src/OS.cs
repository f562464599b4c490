/*
 * Detects whether Windows is a workstation edition by asking RtlVerifyVersionInfo to compare the
 * running product type with VER_NT_WORKSTATION. It builds the expected version structure and an
 * equality condition mask first, and each read of IsWorkstation repeats both native calls.
 */
namespace Dalvitec.OPC.Host
{
  using System.Runtime.InteropServices;

  public static class OS
  {
    #region Private constants

    private const byte VER_EQUAL = 1;
    private const uint VER_PRODUCT_TYPE = 0x0000080;
    private const byte VER_NT_WORKSTATION = 1;
    private const uint STATUS_SUCCESS = 0x0;

    #endregion

    #region Private methods

    [DllImport("kernel32.dll")]
    private static extern ulong VerSetConditionMask(
      ulong dwlConditionMask,
      uint dwTypeBitMask,
      byte dwConditionMask
    );

    [DllImport("ntdll.dll")]
    private static extern uint RtlVerifyVersionInfo(
      [In] ref OSVERSIONINFOEXW lpVersionInformation,
      uint dwTypeMask,
      ulong dwlConditionMask
    );

    #endregion

    #region Private types

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OSVERSIONINFOEXW
    {
      /// <summary>
      /// Must hold the structure's own size, set in IsWorkstation, before the native call.
      /// </summary>
      internal uint OSVersionInfoSize;
      internal uint MajorVersion;
      internal uint MinorVersion;
      internal uint BuildNumber;
      internal uint PlatformId;

      /// <summary>
      /// A fixed 128-character inline buffer keeps the managed layout equal to the native one.
      /// </summary>
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
      internal string CSDVersion;

      internal ushort ServicePackMajor;
      internal ushort ServicePackMinor;
      internal ushort SuiteMask;
      internal byte ProductType;
      internal byte Reserved;
    }

    #endregion

    public static bool IsWorkstation
    {
      get
      {
        // Only ProductType is compared, so the other fields may stay zero.
        var verInfo = new OSVERSIONINFOEXW
        {
          OSVersionInfoSize = (uint)Marshal.SizeOf(typeof(OSVERSIONINFOEXW)),
          ProductType = VER_NT_WORKSTATION
        };

        // Starts from an empty mask and asks for an equality test on the product type.
        var conditionMask = VerSetConditionMask(0, VER_PRODUCT_TYPE, VER_EQUAL);

        // RtlVerifyVersionInfo returns an NTSTATUS; zero means the product type matched, and any
        // other status reads as false.
        return RtlVerifyVersionInfo(ref verInfo, VER_PRODUCT_TYPE, conditionMask) == STATUS_SUCCESS;
      }
    }
  }
}
