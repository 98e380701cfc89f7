/*
 * Checks, searches, extracts and builds archives on disk: zip files through ZipFile, and
 * gzip-compressed tarballs through GZip and Tar streams layered over a FileStream. Each Try method
 * wraps its throwing counterpart and turns any exception into false, so only success or failure
 * reaches the caller. Zip extraction passes every entry name through GetEntryTargetPath, which
 * refuses names that resolve outside the target folder. Tarball lookups normalise each entry name
 * and strip any root before comparing it, and Compress walks a folder tree into a new tarball.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;
using Minenex.Tools;
using Minenex.Tools.Extensions;

namespace Minenex.Miscellaneous
{	public static partial class FileCompression
	{	public static partial class Zip
		{	public static bool IsValid(string sFilePath)
			{	try
				{	using (FileStream fs = File.OpenRead(sFilePath))
					{	using (ZipFile zf = new ZipFile(fs))
						{	if (!zf.TestArchive(testData: true))
								return false;
						}
					}
					// Reached only when TestArchive, which also reads entry data, reports no
					// error; a missing or unreadable file throws and lands in the catch.
					return true;
				}
				catch (Exception)
				{	return false;
				}
			}
			/// <summary>
			/// Returns false instead of throwing for a missing archive, a missing entry, or any IO
			/// failure while writing sTargetFile.
			/// </summary>
			public static bool TryReadFile(string sZipFilePath, string sInternalPath, string sTargetFile)
			{	try
				{	ReadFile(sZipFilePath, sInternalPath, sTargetFile);
					return true;
				}
				catch (Exception)
				{	return false;
				}
			}
			/// <summary>
			/// Writes the file entry at sInternalPath to sTargetFile, overwriting it. Throws
			/// InvalidOperationException if there is no such entry.
			/// </summary>
			public static void ReadFile(string sZipFilePath, string sInternalPath, string sTargetFile)
			{	using (ZipFile zf = new ZipFile(sZipFilePath))
				{	ZipEntry entry = zf.GetEntry(sInternalPath);
					// A directory entry with the requested name counts as no match, the same as an
					// absent entry.
					if (entry == null || !entry.IsFile)
						throw new InvalidOperationException(string.Format("No match of file \"{0}\" in zip \"{1}\"",
							sInternalPath, sZipFilePath));
					// File.Create creates or truncates sTargetFile, and the data is copied through
					// a 1024-byte buffer.
					using (Stream zipStream = zf.GetInputStream(entry))
					{	using (FileStream streamWriter = File.Create(sTargetFile))
						{	StreamUtils.Copy(zipStream, streamWriter, new byte[1024]);
						}
					}
				}
			}
			public static bool TryExtract(string sFilePath, string sTargetPath)
			{	try
				{	Extract(sFilePath, sTargetPath);
					return true;
				}
				catch (Exception)
				{	return false;
				}
			}
			/// <summary>
			/// The whole archive is tested before any entry is written, so a corrupt archive throws
			/// InvalidDataException with nothing extracted.
			/// </summary>
			public static void Extract(string sFilePath, string sTargetPath)
			{	using (FileStream fs = File.OpenRead(sFilePath))
				{	using (ZipFile zf = new ZipFile(fs))
					{	if (!zf.TestArchive(testData: true))
							throw new InvalidDataException(string.Format("Not a zip archive: {0}", sFilePath));
						foreach (ZipEntry entry in zf)
						{	if (entry.IsFile)
							{	using (Stream zipStream = zf.GetInputStream(entry))
								{	string sTargetFile = GetEntryTargetPath(sTargetPath, entry.Name);
									// A zip need not list a directory entry before its files, so
									// each file creates its own parent folders if they are
									// missing.
									string sDirectoryName = Path.GetDirectoryName(sTargetFile);
									if (sDirectoryName.Length > 0
									 && !Directory.Exists(sDirectoryName))
										Directory.CreateDirectory(sDirectoryName);
									using (FileStream streamWriter = File.Create(sTargetFile))
									{	byte[] data = new byte[1024];
										StreamUtils.Copy(zipStream, streamWriter, data);
									}
								}
							}
							else if (entry.IsDirectory)
							{	string sTargetDirectory = GetEntryTargetPath(sTargetPath, entry.Name);
								// Directory entry names end in a separator, and the resolved path
								// keeps it, so it still passes the prefix test in
								// GetEntryTargetPath.
								if (sTargetDirectory.Length > 0
								 && !Directory.Exists(sTargetDirectory))
									Directory.CreateDirectory(sTargetDirectory);
							}
							else
							{	DebugLog.Error("Unhandled zip content type ({0}) in: {1}", entry.Name, sFilePath);
							}
						}
					}
				}
			}
			/// <summary>
			/// Resolves sEntryName against sTargetPath, or against the current folder when
			/// sTargetPath is null or empty. It throws InvalidDataException unless the result lies
			/// inside that base or equals it, compared without case. For base C:\out, entry a/b.txt
			/// resolves to C:\out\a\b.txt and passes, while ../x.txt resolves to C:\x.txt and
			/// throws.
			/// </summary>
			private static string GetEntryTargetPath(string sTargetPath, string sEntryName)
			{	string sBase = Path.GetFullPath(string.IsNullOrEmpty(sTargetPath) ? "." : sTargetPath)
					.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
				// A rooted entry name replaces the base in Path.Combine, and the check below then
				// rejects it unless it falls inside the base.
				string sFull = Path.GetFullPath(Path.Combine(sBase + Path.DirectorySeparatorChar, sEntryName));
				// Comparing against the base plus a separator stops a sibling such as C:\output
				// from matching the base C:\out.
				if (!sFull.StartsWith(sBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
				 && !string.Equals(sFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), sBase,
						StringComparison.OrdinalIgnoreCase))
					throw new InvalidDataException(string.Format("Zip entry outside of target path: {0}", sEntryName));
				return sFull;
			}
		}
		public static class TGZ
		{	public static bool IsValid(string sFilePath)
			{	try
				{	using (FileStream fileStream = File.OpenRead(sFilePath))
					{	using (GZipInputStream gzipStream = new GZipInputStream(fileStream))
						{	using (TarInputStream tarStream = new TarInputStream(gzipStream))
							{	if (!tarStream.CanRead)
									return false;
								// Only the first header is read, so damage further into the
								// archive is not detected here.
								tarStream.GetNextEntry();
							}
						}
					}
				}
				catch (Exception)
				{	return false;
				}
				return true;
			}
			/// <summary>
			/// Returns true once every requested path has been seen as a non-directory entry,
			/// comparing case-sensitively after the same name normalisation ReadFile uses.
			/// Duplicate requests collapse in the set. With no paths given, the first file entry
			/// returns true, but an archive holding only directories returns false.
			/// </summary>
			public static bool ContainsFile(string sTarballPath, params string[] sInternalPath)
			{	HashSet<string> pathsToFind = new HashSet<string>(sInternalPath);
				try
				{	using (FileStream fileStream = File.OpenRead(sTarballPath))
					{	using (GZipInputStream gzipStream = new GZipInputStream(fileStream))
						{	using (TarInputStream tarStream = new TarInputStream(gzipStream))
							{	TarEntry tarEntry;
								while ((tarEntry = tarStream.GetNextEntry()) != null)
								{	if (tarEntry.IsDirectory)
										continue;
									string sName = tarEntry.Name.ToWindowsPath();
									// Stripping any root lets a rooted entry name match the
									// relative path callers pass in.
									if (Path.IsPathRooted(sName))
										sName = sName.Substring(Path.GetPathRoot(sName).Length);
									pathsToFind.Remove(sName);
									if (pathsToFind.Count == 0)
										return true;
								}
							}
						}
					}
				}
				catch (Exception)
				{	return false;
				}
				return false;
			}
			public static bool TryReadFile(string sTarballPath, string sInternalPath, string sTargetFile)
			{	try
				{	ReadFile(sTarballPath, sInternalPath, sTargetFile);
					return true;
				}
				catch (Exception)
				{	return false;
				}
			}
			/// <summary>
			/// Writes only the first non-directory entry whose normalised name equals sInternalPath
			/// exactly, then stops; later entries with the same name are ignored.
			/// </summary>
			public static void ReadFile(string sTarballPath, string sInternalPath, string sTargetFile)
			{	bool bFound = false;
				using (FileStream fileStream = File.OpenRead(sTarballPath))
				{	using (GZipInputStream gzipStream = new GZipInputStream(fileStream))
					{	using (TarInputStream tarStream = new TarInputStream(gzipStream))
						{	TarEntry tarEntry;
							while ((tarEntry = tarStream.GetNextEntry()) != null)
							{	if (tarEntry.IsDirectory)
									continue;
								string sName = tarEntry.Name.ToWindowsPath();
								if (Path.IsPathRooted(sName))
									sName = sName.Substring(Path.GetPathRoot(sName).Length);
								if (sName != sInternalPath)
									continue;
								bFound = true;
								using (FileStream outputFileStream = new FileStream(sTargetFile, FileMode.Create))
								{	tarStream.CopyEntryContents(outputFileStream);
								}   
								// Tar times are UTC, so the kind is set explicitly; left
								// unspecified, File.SetLastWriteTime would treat the value as
								// local time and shift the stamp by the UTC offset.
								DateTime modificationTime = DateTime.SpecifyKind(tarEntry.ModTime, DateTimeKind.Utc);
								File.SetLastWriteTime(sTargetFile, modificationTime);
								break;
							}
						}
					}
				}
				if (!bFound)
					throw new InvalidOperationException(string.Format("No match of file \"{0}\" in tarball \"{1}\"",
						sInternalPath, sTarballPath));
			}
			public static bool TryExtract(string sTarballPath, string sTargetPath)
			{	try
				{	Extract(sTarballPath, sTargetPath);
					return true;
				}
				catch (Exception)
				{	return false;
				}
			}
			/// <summary>
			/// Leaves all extraction, including folder creation under sTargetPath, to
			/// TarArchive.ExtractContents.
			/// </summary>
			public static void Extract(string sTarballPath, string sTargetPath)
			{	using (FileStream fileStream = File.OpenRead(sTarballPath))
				{	using (GZipInputStream gzipStream = new GZipInputStream(fileStream))
					{	using (TarArchive tarArchive = TarArchive.CreateInputTarArchive(gzipStream))
						{	tarArchive.ExtractContents(sTargetPath);
						}
					}
				}
			}
			public static bool TryCompress(string sTarballPath, string sSourcePath)
			{	try
				{	Compress(sTarballPath, sSourcePath);
					return true;
				}
				catch (Exception)
				{	return false;
				}
			}
	        /// <summary>
	        /// Creates or overwrites sTarballPath; RootPath is set before any entry is written
	        /// because entry names are stored relative to it.
	        /// </summary>
	        public static void Compress(string sTarballPath, string sSourcePath)
	        {	using (Stream outputStream = File.Create(sTarballPath))
				{	using (Stream gzoutputStream = new GZipOutputStream(outputStream))
		            {	using (TarArchive tarArchive = TarArchive.CreateOutputTarArchive(gzoutputStream))
			            {	// Note that the RootPath is currently case sensitive and must be forward slashes
			                tarArchive.RootPath = sSourcePath.ToUnixPath();
							AddDirectoryFilesToTar(tarArchive, sSourcePath, bRecurse: true);
						}
					}
				}
			}
	        /// <summary>
	        /// Writes the folder's own entry, then its files, then each subfolder in turn, so every
	        /// directory entry comes before its contents. The folder entry uses recurse false
	        /// because this method walks subfolders itself; with bRecurse false only the top folder
	        /// and its files are written.
	        /// </summary>
	        private static void AddDirectoryFilesToTar(TarArchive pTarArchive, string sSourcePath, bool bRecurse)
	        {	// We need this to make sure a folder not being referenced before adding its entries.
	            TarEntry tarEntry = TarEntry.CreateEntryFromFile(sSourcePath);
	            pTarArchive.WriteEntry(tarEntry, recurse: false);
				string[] filenames = Directory.GetFiles(sSourcePath);
				foreach (string fileName in filenames)
				{	tarEntry = TarEntry.CreateEntryFromFile(fileName);
					pTarArchive.WriteEntry(tarEntry, recurse: true);
				}
				if (bRecurse)
				{	string[] directories = Directory.GetDirectories(sSourcePath);
					foreach (string directory in directories)
						AddDirectoryFilesToTar(pTarArchive, directory, bRecurse);
				}
			}
		}
	}
}
