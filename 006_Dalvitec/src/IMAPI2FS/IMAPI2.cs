using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IMAPI2FS
{
    /// <summary>
    /// This embedded type is matched to the COM interface by its Guid, so the Guid must stay as it
    /// is.
    /// </summary>
    [ComImport]
    [Guid("2C941FD8-975B-59BE-A960-9A2A262853A5")]
    [TypeIdentifier]
    public interface IFileSystemImageResult
    {
        [DispId(1)]
        FsiStream ImageStream
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    /// <summary>
    /// The values are bit flags combined with |. For example, ISO9660 | Joliet = 3.
    /// </summary>
    [TypeIdentifier("2c941fd0-975b-59be-a960-9a2a262853a5", "IMAPI2FS.FsiFileSystems")]
    public enum FsiFileSystems
    {
        FsiFileSystemNone = 0,
        FsiFileSystemISO9660 = 1,
        FsiFileSystemJoliet = 2,
        FsiFileSystemUDF = 4,
        FsiFileSystemUnknown = 1073741824
    }
}
