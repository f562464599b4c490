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
    /// <summary>
    /// The image stream; an IStream underneath, so it is cast to ComTypes.IStream to be read.
    /// </summary>
    [ComImport]
    [Guid("0000000C-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    public interface FsiStream
    {
    }

    /// <summary>
    /// A directory of the image; called through IDispatch, so only the DispId of each member must
    /// match.
    /// </summary>
    [ComImport]
    [Guid("2C941FDC-975B-59BE-A960-9A2A262853A5")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IFsiDirectoryItem
    {
        [DispId(32)]
        void AddTree([MarshalAs(UnmanagedType.BStr)] string sourceDirectory, bool includeBaseDirectory);
    }

    /// <summary>
    /// The file system image made by CLSID 2C941FC5-975B-59BE-A960-9A2A262853A5, called through
    /// IDispatch.
    /// </summary>
    [ComImport]
    [Guid("2C941FE1-975B-59BE-A960-9A2A262853A5")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface MsftFileSystemImage
    {
        [DispId(0)]
        IFsiDirectoryItem Root
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(2)]
        int FreeMediaBlocks { get; set; }

        [DispId(4)]
        string VolumeName
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(13)]
        FsiFileSystems FileSystemsToCreate { get; set; }

        [DispId(19)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IFileSystemImageResult CreateResultImage();
    }
}
