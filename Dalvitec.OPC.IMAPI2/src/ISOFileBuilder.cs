/*
 * Builds an ISO image from text files: Add stages each file under a fresh temporary folder, Build
 * hands that folder to the IMAPI2 file system image COM object and copies the resulting stream to
 * isoPath, and Dispose deletes the staging folder. Files must be added before Build, since only
 * what is on disk at that moment goes into the image.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using IMAPI2FS;

namespace Dalvitec.OPC.IMAPI2;

public partial class ISOFileBuilder : IDisposable
{
	private readonly string volumeName;
	private readonly string isoPath;
	private readonly string isoBuildRootPath;

	public ISOFileBuilder(string volumeName, string isoPath)
	{
		this.volumeName = volumeName;
		this.isoPath = isoPath;

		// A new GUID per instance keeps separate builders from sharing a staging folder.
		this.isoBuildRootPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		Directory.CreateDirectory(this.isoBuildRootPath);
	}

	public void Dispose()
	{
		Directory.Delete(this.isoBuildRootPath, true);
	}

	public void Add(string relativeFilePath, string content)
	{
		var fullFilePath =
			Path.GetFullPath(Path.Combine(this.isoBuildRootPath, relativeFilePath));
		var filePathDir =
			Path.GetDirectoryName(fullFilePath);
		// Path.Combine returns relativeFilePath unchanged when it is rooted, and GetFullPath
		// resolves "..", so either way a path outside the root fails this prefix test. The separator
		// keeps a sibling folder whose name starts with the root's name out too.
		if (filePathDir == null || !(filePathDir + Path.DirectorySeparatorChar).StartsWith(this.isoBuildRootPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
		{
			throw new IOException("Files saves to path outside ISO root.");
		}
		Directory.CreateDirectory(filePathDir);
		File.WriteAllText(fullFilePath, content);
	}

	public void Build()
	{
		var image = (IMAPI2FS.MsftFileSystemImage) Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("2C941FC5-975B-59BE-A960-9A2A262853A5")));
		// ISO9660 (1) combined with Joliet (2) gives 3, so both directory formats are written.
		image.FileSystemsToCreate = FsiFileSystems.FsiFileSystemISO9660 | FsiFileSystems.FsiFileSystemJoliet;
		image.FreeMediaBlocks = 0;
		image.VolumeName = this.volumeName;
		// Passing false puts the folder's contents, not the folder itself, at the image root.
		image.Root.AddTree(this.isoBuildRootPath, false);

		IFileSystemImageResult result = image.CreateResultImage();
		if (result == null)
		{
			throw new Exception("Failed to create ISO image");
		}

		IStream istreamIso = (IStream)result.ImageStream;
		if (istreamIso == null)
		{
			throw new IOException("Failed to create ISO image");
		}
		using (FileStream fileWriteStream = File.Create(isoPath))
		{
			int readBytes = 0;
			// The loop ends on the first chunk shorter than 2048 bytes, which is still written
			// before the test.
			do
			{
				var buf = this.Read (istreamIso, 2048, out readBytes);
				fileWriteStream.Write(buf, 0, readBytes);
			} while (readBytes == 2048);
			fileWriteStream.Flush();
			fileWriteStream.Close();
		}
		// The COM objects are released in the reverse order they were obtained.
		Marshal.ReleaseComObject(istreamIso);
		Marshal.ReleaseComObject(result);
		Marshal.ReleaseComObject(image);
	}
}
