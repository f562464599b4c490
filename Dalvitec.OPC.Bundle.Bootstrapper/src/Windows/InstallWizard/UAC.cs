/*
 * Decides whether to show the elevation shield: it is needed whenever the current Windows identity
 * is not in the Administrators role. When it is needed, the shell's small stock shield icon is
 * loaded through P/Invoke and copied into a WPF bitmap.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Interop;

namespace Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard
{
  class UAC
  {
    /// <summary>
    /// Length of the fixed character buffer that szPath is marshalled into; it must match the
    /// native structure.
    /// </summary>
    const int MAX_PATH = 260;

    enum SHSTOCKICONID : uint
    {
      SIID_SHIELD = 77
    }

    /// <summary>
    /// SHGSI_ICONLOCATION and SHGSI_LARGEICON are both zero, so they are the default behaviour and
    /// combining them changes no flags.
    /// </summary>
    [Flags]
    enum SHGSI : uint
    {
      SHGSI_ICONLOCATION = 0x000000000,
      SHGSI_ICON = 0x000000100,
      SHGSI_SYSICONINDEX = 0x000004000, // iIcon member is requested
      SHGSI_LINKOVERLAY = 0x000008000,  // list overlays
      SHGSI_SELECTED = 0x000010000,
      SHGSI_LARGEICON = 0x000000000,
      SHGSI_SMALLICON = 0x000000001,
      SHGSI_SHELLICONSIZE = 0x000000004
    }

    /// <summary>
    /// The field order and fixed string size must mirror the native structure, because cbSize is
    /// computed from this managed layout and checked by the shell.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHSTOCKICONINFO
    {
      public uint cbSize;
      public IntPtr hIcon;
      public int iSysIconIndex;
      public int iIcon;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
      public string szPath;
    }

    [DllImport("Shell32.dll", EntryPoint = "SHGetStockIconInfo")]
    static extern int SHGetStockIconInfo(SHSTOCKICONID siid, SHGSI uFlags, ref SHSTOCKICONINFO psii);

    [DllImport("User32.dll")]
    static extern bool DestroyIcon(IntPtr hIcon);

    /// <summary>
    /// The check is evaluated again on each read; a non-elevated process usually fails the
    /// Administrators test even for an admin account, so the shield is shown.
    /// </summary>
    public static bool UACShieldRequired
    {
      get
      {
        var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        return !principal.IsInRole(WindowsBuiltInRole.Administrator);
      }
    }

    public static System.Windows.Media.Imaging.BitmapSource GetUACShieldIcon()
    {
      SHSTOCKICONINFO sii = new SHSTOCKICONINFO();
      sii.cbSize = (uint)Marshal.SizeOf(typeof(SHSTOCKICONINFO));
      // ThrowExceptionForHR throws on a failing HRESULT, so hIcon is only read after a successful
      // call.
      Marshal.ThrowExceptionForHR(SHGetStockIconInfo(SHSTOCKICONID.SIID_SHIELD, SHGSI.SHGSI_ICON | SHGSI.SHGSI_SMALLICON, ref sii));
      // The bitmap is a copy, so the shell's icon handle is destroyed after it.
      var icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(sii.hIcon, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
      DestroyIcon(sii.hIcon);
      return icon;
    }
  }
}
