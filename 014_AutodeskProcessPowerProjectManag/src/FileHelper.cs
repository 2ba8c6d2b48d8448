/*
 * Converts project file and folder references between absolute, relative and UNC forms, and
 * resolves stored references back to paths that exist. The Set…InXmlnode methods write all three
 * forms as attributes of an XML node. The Resolve… methods read them back and try, in turn, the
 * relative form against a base directory, the absolute form, the UNC form and finally a suffix
 * match through a relative path solver. Each existence check is timed, and its result goes into
 * the shared CommonFileArea cache, which is consulted before touching the disk. The remaining
 * members validate names and paths and use WMI to tell local locations from network ones.
 */
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.ProjectManager;
using MsgBox = System.Windows.Forms.MessageBox;
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Management;
using System.Security;
using System.Security.Permissions;
using System.Xml;

namespace Autodesk.ProcessPower.ProjectManager
{
	public class FileHelper
	{
		private string m_strRelativeFileName;
		private string m_strUNCFileName;
		private string m_strFileName;
		private string m_strCurrentDir;
		
		public FileHelper(string sCurrentDir, string sPath)
		{
			m_strCurrentDir=sCurrentDir;
			// Trailing dots are stripped before the other forms are derived, so "a.dwg." and
			// "a.dwg" give the same names; a null path throws here.
			m_strFileName=sPath.TrimEnd(new char[]{'.'});
			try
			{
				// RelativePathTo returns "" when the roots differ and throws when no leading
				// segment matches; either way the relative name ends up empty.
				m_strRelativeFileName = RelativePathTo(m_strCurrentDir, m_strFileName); 
			}
			catch(Exception)
			{
				m_strRelativeFileName = ""; // empty - cross-drive relativity not possible
			}
			// An exception from PathToUnc is not caught here and propagates out of the
			// constructor.
			m_strUNCFileName = ShareCollection.PathToUnc(m_strFileName);
		}
		
		public string FileName
		{
			get
			{
				return m_strFileName;
			}
		}

		/// <summary>
		/// Writes s and its relative and UNC forms into fileName, relativeFileName and uncFileName,
		/// creating any missing attribute; ResolveFileName reads the same three names. The node is
		/// passed by ref but never replaced.
		/// </summary>
		public static void SetPathInXmlnode(XmlDocument doc, string sDir, ref XmlNode node, string s)
		{
			XmlAttribute att=(XmlAttribute)node.Attributes.GetNamedItem("fileName");
			if(att==null)
			{
				att=doc.CreateAttribute("fileName");
				node.Attributes.Append(att);
			}
			att.Value=s;
			att=(XmlAttribute)node.Attributes.GetNamedItem("relativeFileName");
			if(att==null)
			{
				att=doc.CreateAttribute("relativeFileName");
				node.Attributes.Append(att);
			}
			try
			{
				att.Value=RelativePathTo(sDir, s);
			}
			catch(Exception)
			{
				att.Value=""; // empty - cross-drive relativity not possible
			}
			att=(XmlAttribute)node.Attributes.GetNamedItem("uncFileName");
			if(att==null)
			{
				att=doc.CreateAttribute("uncFileName");
				node.Attributes.Append(att);
			}
			try
			{
				att.Value=ShareCollection.PathToUnc(s);
			}
			catch(Exception)
			{
			}
		}

		public static void SetDirectoryInXmlnode(XmlDocument doc, string sDir, ref XmlNode node, string s)
		{
			XmlAttribute att=(XmlAttribute)node.Attributes.GetNamedItem("directoryName");
			if(att==null)
			{
				att=doc.CreateAttribute("directoryName");
				node.Attributes.Append(att);
			}
			att.Value=s;
			att=(XmlAttribute)node.Attributes.GetNamedItem("relativeDirectoryName");
			if(att==null)
			{
				att=doc.CreateAttribute("relativeDirectoryName");
				node.Attributes.Append(att);
			}
			try
			{
				// An empty directory is measured against sDir itself, which the equality test in
				// RelativePathTo turns into ".".
				att.Value=RelativePathTo(sDir, string.IsNullOrEmpty(s) ? sDir : s);
			}
			catch(Exception)
			{
				att.Value=""; //   empty - cross-drive relativity not possible
			}
			att=(XmlAttribute)node.Attributes.GetNamedItem("uncDirectoryName");
			if(att==null)
			{
				att=doc.CreateAttribute("uncDirectoryName");
				node.Attributes.Append(att);
			}
			try
			{
				att.Value=ShareCollection.PathToUnc(s);
			}
			catch(Exception)
			{
			}
		}

		public string RelativeFileName
		{
			get
			{
				return m_strRelativeFileName;
			}
		}
		
		public string UNCFileName
		{
			get
			{
				return m_strUNCFileName;
			}
		}

		/// <summary>
		/// Splits both paths on the directory separator, keeps the leading segments they share
		/// (ignoring case) and climbs out of the rest of fromDirectory with "..". Example: from
		/// C:\a\b to C:\a\c\d.txt, the shared segments are C: and a; b adds one "..", and c and
		/// d.txt are appended, giving ..\c\d.txt.
		/// </summary>
		public static string RelativePathTo(string fromDirectory, string toPath)
		{
			if(fromDirectory==null)
			{
				throw new ArgumentNullException("fromDirectory");
			}
			if(toPath==null)
			{
				throw new ArgumentNullException("toPath");
			}
			// Different roots, such as C:\ and D:\, return "" instead of throwing; callers treat
			// "" as "not relatable".
			if(Path.IsPathRooted(fromDirectory) && 
				Path.IsPathRooted(toPath))
			{
				if(String.Compare(Path.GetPathRoot(fromDirectory),
					Path.GetPathRoot(toPath), StringComparison.CurrentCultureIgnoreCase) != 0)
				{
					return "";
				}				
			}
			// Paths that are equal apart from case give "." without any splitting.
			if (String.Equals(fromDirectory, toPath, 
									StringComparison.InvariantCultureIgnoreCase))
			{
				return ".";
			}
			
			StringCollection relativePath=new StringCollection();
			string[] directories=fromDirectory.Split(Path.DirectorySeparatorChar);
			string[] paths=toPath.Split(Path.DirectorySeparatorChar);
			
			int length=Math.Min(directories.Length,paths.Length);
			int lastCommonRoot=-1;
			int index;
			
			//find common root
			for(index=0;index<length;++index)
			{
				if(String.Compare(directories[index], 
					paths[index], StringComparison.CurrentCultureIgnoreCase) != 0)
				{
					break;
				}
				else
				{
					lastCommonRoot=index; 
				}
			}

			// No shared first segment, for example a rooted path against a relative one, is
			// reported as an invalid path.
			if(lastCommonRoot==-1)
			{
				throw new ArgumentException(string.Format(LocalResources.IDS_ERR_INVALID_PATH, fromDirectory, toPath));
			}
			
			//add relative folders in from path
			for(index=lastCommonRoot+1;index<directories.Length;++index)
			{
				// Empty segments, such as the one after the trailing separator in C:\a\, add no
				// "..", so C:\a and C:\a\ give the same result.
				if(directories[index].Length > 0)
				{
					relativePath.Add("..");
				}
			}
			//add to folders to path
			for(index=lastCommonRoot+1;index<paths.Length;++index)
			{
				relativePath.Add(paths[index]);
			}
			string[] relativePathArray=new string[relativePath.Count];
			relativePath.CopyTo(relativePathArray,0);
			
			return String.Join(Path.DirectorySeparatorChar.ToString(), relativePathArray); 
		}
		
		/// <summary>
		/// Convenience overload that discards the existence flag.
		/// </summary>
		public static string ResolveFileName(string sDir, XmlNode oFindNode)
		{
			bool fileExists = true;
			return ResolveFileName(sDir, oFindNode, ref fileExists);
		}

		public static string ResolveRelativeFileName(string sDir, XmlNode oFindNode, ref bool fileExists)
		{
			// find the "relativeFileName" attribute first
			XmlAttribute att = oFindNode.Attributes.GetNamedItem("relativeFileName") as XmlAttribute;
			string relname = string.Empty;
			if(att != null)
			{
				relname = att.Value.Trim();
			}

			// A node without relativeFileName passes an empty name, which returns null.
			return ResolveRelativeFileName(sDir, relname, ref fileExists);
		}
		
		/// <summary>
		/// Returns null with fileExists false for an empty name. A cache hit returns at once, even
		/// when the cached target was found missing.
		/// </summary>
		public static string ResolveRelativeFileName(string sDir, string relname, ref bool fileExists)
		{
			fileExists = false;
			string path = null;

			if (!String.IsNullOrEmpty(relname))
			{
                var area = CommonFileArea.Area;
                if ((area != null) && area.ResolvedRelativePath(sDir, relname, out path, out fileExists))
                {
                    return path;
                }

                int tstart = Environment.TickCount;

				//save current directory
				//modify it so that absolute path is calculated correctly
				//reset it
				string strPrevDir = Directory.GetCurrentDirectory();
				// Path.GetFullPath resolves against the process current directory, so it is
				// switched to sDir for the call and then restored; this affects every thread in
				// the process. An empty sDir leaves the directory unchanged, so relname resolves
				// against whatever it already is.
				SafeSetCurrentDirectory(sDir);
				path = Path.GetFullPath(relname);
				SafeSetCurrentDirectory(strPrevDir);

                fileExists = FileExistsChecker.FileExists(path, 3000);
                int tend = Environment.TickCount;

                if (area != null)
                {
                    // The measured ticks let the cache list UNC lookups that took over a second as
                    // unresolved.
                    area.StoreResolvedRelativePath(sDir, relname, path, fileExists, tend - tstart);
                }
            }

			return path;
		}

		/// <summary>
		/// Returns null for a null node; missing attributes are read as empty strings.
		/// </summary>
		public static string ResolveFileName(string sDir, XmlNode oFindNode, ref bool fileExists)
		{
			// relative and absolute will be tried first
			// if none, uncname will be tried
			string absname  = string.Empty;
			string relname  = string.Empty;
			string uncname  = string.Empty;
			fileExists = false;

			if (oFindNode == null)
			{
				return null;
			}

			// absdir
			XmlAttribute att = (XmlAttribute)oFindNode.Attributes.GetNamedItem("fileName");
			if(att != null)
			{
				absname = att.Value.Trim();
			}
			// reldir
			att = (XmlAttribute)oFindNode.Attributes.GetNamedItem("relativeFileName");
			if(att != null)
			{
				relname = att.Value.Trim();
			}
			// uncdir
			att = (XmlAttribute)oFindNode.Attributes.GetNamedItem("uncFileName");
			if(att != null)
			{
				uncname = att.Value.Trim();
			}

			return ResolveFileName(sDir, absname, relname, uncname, ref fileExists);
		}

		/// <summary>
		/// Tries, in order: the relative name under sDir, the absolute name, the UNC name, and a
		/// solver that grafts the matching tail of the absolute name onto sDir. The first candidate
		/// that exists is returned with fileExists left true. Otherwise fileExists becomes false
		/// and the method returns the absolute name, the resolved relative name or the UNC name, in
		/// that preference, or null if all are empty.
		/// </summary>
		public static string ResolveFileName(string sDir, string absname, string relname, 
			string uncname, ref bool fileExists)
		{
            int tstart = Environment.TickCount;

            string finalName = string.Empty;
			fileExists = true;
			// Despite its name, this flag holds the existence result of whichever candidate is
			// being tried.
			bool bRelativePath = false;
			
			// Try the relative path first
			string strFullRelative = ResolveRelativeFileName(sDir, relname, ref bRelativePath);
			if (bRelativePath)
			{
                // relative path resolved!
                return strFullRelative;
            }

            // Otherwise, Try the absolute path first
            finalName = strFullRelative;

            if (!String.IsNullOrEmpty(absname)) 
			{
                string path = absname;
                bool pathResolved = false;

                var area = CommonFileArea.Area;
                // The cache lookup writes into its own local, so the full path built from relname
                // is kept.
                string cachedPath;
                // A cache hit for a missing target sets pathResolved, so the slow check is skipped
                // and the search moves on to the next form.
                if ((area != null) && area.ResolvedPath(path, out cachedPath, out bRelativePath))
                {
                    pathResolved = true;
                    if (bRelativePath)
                    {
                        return cachedPath;
                    }
                }
                if (!pathResolved)
                {
                    int tstart2 = Environment.TickCount;
                    bRelativePath = FileExistsChecker.FileExists(path, 3000);
                    int tend2 = Environment.TickCount;
                    if (area != null)
                    {
                        area.StoreResolvedPath(path, path, bRelativePath, (tend2 - tstart2));
                    }
                    if (bRelativePath)
                    {
                        // Found it ...
                        return path;
                    }
                }
                // finalName keeps the last candidate tried; it is used only in the trace message
                // at the end.
                finalName = path;
            }

			// Try the unc path
			if(!String.IsNullOrEmpty(uncname)) 
			{
                string path = uncname;
                bool pathResolved = false;

                var area = CommonFileArea.Area;
                string cachedPath;
                if ((area != null) && area.ResolvedPath(path, out cachedPath, out bRelativePath))
                {
                    pathResolved = true;
                    if (bRelativePath)
                    {
                        return cachedPath;
                    }
                }
                if (!pathResolved)
                {
                    int tstart2 = Environment.TickCount;
                    bRelativePath = FileExistsChecker.FileExists(path, 3000);
                    int tend2 = Environment.TickCount;
                    if (area != null)
                    {
                        area.StoreResolvedPath(path, path, bRelativePath, (tend2 - tstart2));
                    }
                    if (bRelativePath)
                    {
                        // Found it ...
                        return path;
                    }
                }
                finalName = path;
			}

			// Check for a relative path and normalize it. We want to check
			// whether the computed/given relative path can be combined with the
			// absolute name to compute a matching hybrid path that exists
			// (for instance, because the absolute path is unknown/not exact)
			if((!String.IsNullOrEmpty(relname)) && 
				(!String.IsNullOrEmpty(absname)))
			{
                // Example: with sDir D:\proj, relname ..\old\dwg\a.dwg and absname
                // C:\old\dwg\a.dwg, the tokens a.dwg, dwg and old match from the end. The solver
                // then tries D:\proj\a.dwg, D:\proj\dwg\a.dwg and D:\proj\old\dwg\a.dwg in turn
                // and keeps the first one that exists.
                var solver = new FileRelativePathSolver(sDir, relname);
                int tstart3 = Environment.TickCount;
				bool ok = solver.Normalize(absname);
                int tend3 = Environment.TickCount;
				if(ok)
				{
                    var area = CommonFileArea.Area;
                    if (area != null)
                    {
                        // The grafted path is cached under the relative key as existing, so the
                        // next lookup of relname from sDir returns it straight away.
                        area.StoreResolvedRelativePath(sDir, relname, solver.AbsolutePath, true, (tend3 - tstart3));
                    }
                    return solver.AbsolutePath;
				}
			}

			// Now return what's found, regardless of their existence
			fileExists = false;
			string resultName;
			if(!String.IsNullOrEmpty(absname))
			{
				resultName = absname;
			}
			else if(!String.IsNullOrEmpty(relname))
			{
				resultName = strFullRelative;
			}
			else if(!String.IsNullOrEmpty(uncname))
			{
				resultName = uncname;
			}
			else
			{
				resultName = null;
			}
            int tend = Environment.TickCount;

            // Traces when any candidate was tried or the search took over 10 ms; when all names
            // are empty and the return is fast, nothing is written.
            if (!String.IsNullOrEmpty(finalName) || ((tend - tstart) > 10))
            {
                Trace.WriteLine(String.Format("UNRESOLVED FILE PATH <{0}>. {1} ms wasted",
                    String.IsNullOrEmpty(finalName) ? "unknown" : finalName, (tend - tstart)));
                Trace.Flush();
            }
            return resultName;
		}
		
		/// <summary>
		/// An empty directory is skipped; any failure from SetCurrentDirectory propagates.
		/// </summary>
		private static void SafeSetCurrentDirectory(string strDir)
		{
			if (!String.IsNullOrEmpty(strDir))
			{
				// if a  problem arises, then launch an exception here...
				Directory.SetCurrentDirectory(strDir);
			}
		}

		/// <summary>
		/// The locals are named opposite to the parameters they feed: relativeDirectoryName goes to
		/// relative and directoryName goes to absolute, so each value still reaches the matching
		/// parameter.
		/// </summary>
		public static string ResolveDirectoryName(string sDir, XmlNode oFindNode)
		{
			// relative and absolute will be tried first
			// if none, uncname will be tried
			string absname  = string.Empty;
			string relname  = string.Empty;
			string uncname  = string.Empty;
			
			if (oFindNode == null)
			{
				return null;
			}

			XmlAttribute att = (XmlAttribute)oFindNode.Attributes.GetNamedItem("relativeDirectoryName");
			if(att != null)
			{
				absname = att.Value.Trim();
			}
			att = (XmlAttribute)oFindNode.Attributes.GetNamedItem("directoryName");
			if(att != null)
			{
				relname = att.Value.Trim();
			}
			att = (XmlAttribute)oFindNode.Attributes.GetNamedItem("uncDirectoryName");
			if(att != null)
			{
				uncname = att.Value.Trim();
			}
			return ResolveDirectoryName(sDir,absname,relname,uncname);
		}

		/// <summary>
		/// Follows the same order as ResolveFileName but with directory checks, and a cached entry
		/// found missing is checked on disk again rather than skipped. If nothing exists, the last
		/// candidate built is returned, so the UNC name wins over the absolute name, which wins
		/// over the resolved relative one. The result is null only when all three are empty.
		/// </summary>
		public static string ResolveDirectoryName(string sDir, string relative, string absolute, string unc)
		{
			string dir = null;
			bool bDirectory;
            int tstart = Environment.TickCount;

            if (!string.IsNullOrEmpty(relative))
            {
                var area = CommonFileArea.Area;
                if ((area != null) && area.ResolvedRelativePath(sDir, relative, out dir, out bDirectory))
                {
                    if (bDirectory)
                    {
                        return dir;
                    }
                }

                int tstart2 = Environment.TickCount;

                //modify current directory so that absolute path is calculated correctly
                //reset it
                string strPrevDir = Directory.GetCurrentDirectory();
                SafeSetCurrentDirectory(sDir);
                dir = Path.GetFullPath(relative);
                SafeSetCurrentDirectory(strPrevDir);

                bDirectory = FileExistsChecker.DirectoryExists(dir, 3000);
                int tend2 = Environment.TickCount;
                if (area != null)
                {
                    area.StoreResolvedRelativePath(sDir, relative, dir, bDirectory, (tend2 - tstart2));
                }
                if (bDirectory)
                {
                    return dir;
                }
            }

            if (!String.IsNullOrEmpty(absolute))
            {
                dir = absolute;

                var area = CommonFileArea.Area;
                string cachedDir;
                if ((area != null) && area.ResolvedPath(dir, out cachedDir, out bDirectory))
                {
                    if (bDirectory)
                    {
                        return cachedDir;
                    }
                }

                int tstart2 = Environment.TickCount;
                bDirectory = FileExistsChecker.DirectoryExists(dir, 3000);
                int tend2 = Environment.TickCount;
                if (area != null)
                {
                    area.StoreResolvedPath(dir, dir, bDirectory, (tend2 - tstart2));
                }

                if (bDirectory)
                {
                    return dir;
                }
            }

            if (!String.IsNullOrEmpty(unc))
            {
                dir = unc;

                var area = CommonFileArea.Area;
                string cachedDir;
                if ((area != null) && area.ResolvedPath(dir, out cachedDir, out bDirectory))
                {
                    if (bDirectory)
                    {
                        return cachedDir;
                    }
                }

                int tstart2 = Environment.TickCount;
                bDirectory = FileExistsChecker.DirectoryExists(dir, 3000);
                int tend2 = Environment.TickCount;
                if (area != null)
                {
                    area.StoreResolvedPath(dir, dir, bDirectory, (tend2 - tstart2));
                }
                if (bDirectory)
                {
                    return dir;
                }
            }

            if (!String.IsNullOrEmpty(relative) && !String.IsNullOrEmpty(absolute))
            {
                // DirectoryRelativePathSolver drops trailing separators from both names before
                // matching the tail of absolute against relative.
                var solver = new DirectoryRelativePathSolver(sDir, relative);
                int tstart3 = Environment.TickCount;
                bool ok = solver.Normalize(absolute);
                int tend3 = Environment.TickCount;
                if (ok)
                {
                    var area = CommonFileArea.Area;
                    if (area != null)
                    {
                        area.StoreResolvedRelativePath(sDir, relative, solver.AbsolutePath, true, (tend3 - tstart3));
                    }
                    return solver.AbsolutePath;
                }
            }

            int tend = Environment.TickCount;
            if (!String.IsNullOrEmpty(dir) || ((tend - tstart) > 10))
            {
                Trace.WriteLine(String.Format("UNRESOLVED FOLDER PATH <{0}>. {1} ms wasted",
                    String.IsNullOrEmpty(dir) ? "unknown" : dir, (tend - tstart)));
                Trace.Flush();
            }
            return dir;
        }

        //----Returns true if the string contains invalid characters for file naming----
		//  invalid file name characters plus the path, directory and volume separators
		private static bool ContainsInvalidFileCharacters(string target)
		{
			// Adds both directory separators, the path list separator and the volume separator to
			// the platform's invalid file name characters, so any value with path structure is
			// rejected as a plain file name.
			char[] invalidChars = Path.GetInvalidFileNameChars();
			int count = invalidChars.Length;
			char[] invalidFileNameChars = new char[count + 4];
			Array.Copy(invalidChars, invalidFileNameChars, count);
			invalidFileNameChars[count] = Path.AltDirectorySeparatorChar;
			invalidFileNameChars[count + 1] = Path.DirectorySeparatorChar;
			invalidFileNameChars[count + 2] = Path.PathSeparator;
			invalidFileNameChars[count + 3] = Path.VolumeSeparatorChar;

			return target.IndexOfAny(invalidFileNameChars) >= 0;
		}

		public enum ErrorStatus 
		{
			eOk, eNullFileName, eInvalidCharacters, eInvalidFileName, 
			eInvalidLength, ePathNotFound, eFileNotFound, eFileAlreadyExists, 
			eIsAFile, eIsADirectory, eIsUNC
		};


		///
		/// <summary>
		/// Check to see that this is not an invalid file name.
		/// </summary>
		/// <param name="Filename"></param>
		/// <returns>ErrorStatus, indicating the truth</returns>
		///
		public static ErrorStatus IsValidFilename(string Filename) 
		{
			// A null name throws on this first access.
			int len = Filename.Length;

			// One trailing dot is dropped first, so "." becomes empty and returns eNullFileName.
			if( Filename.EndsWith( "." ) ) //special case
			{
				Filename = Filename.Substring( 0, len-1 );
				len = Filename.Length;
			}
			
			// The length test uses the trimmed name and runs before the empty test.
			if (Filename.Length > 260) //see MAX_PATH in <stdlib.h>
			{
				return ErrorStatus.eInvalidLength;
			} 

			//----Return eNullFileName if the length of the file name is 0
			if (len == 0) 
			{
				return ErrorStatus.eNullFileName;
			} 
				
				
			//----Return eInvalidCharacters if we contain characters that are invalid for file naming 
			if (ContainsInvalidFileCharacters(Filename) == true) 
			{
				return ErrorStatus.eInvalidCharacters;
			} 
				
			//----Return eInvalidFileName if we are named something invalid
			switch (len) 
			{
				case 3:
					if((string.Compare(Filename,"aux",true) == 0) ||
                        		(string.Compare(Filename, "con", true) == 0) ||
                        		(string.Compare(Filename, "prn", true) == 0) ||
                        		(string.Compare(Filename, "nul", true) == 0))
					{
						return ErrorStatus.eInvalidFileName ;
					}
					break;
				case 4:
					char[] charArray = { '1', '2', '3', '4', '5', '6', '7', '8', '9' };
						
					if ((string.Compare(Filename.Substring(0, 3), "com", true) == 0) ||
                        		(string.Compare(Filename.Substring(0, 3), "lpt", true) == 0))
					{
						// Ok, it starts with 'com' or 'lpt'  
						// - does it end with 1-9 (inclusive)?
						if(Filename.Substring(3, 1).IndexOfAny(charArray) >= 0)
						{
 							return ErrorStatus.eInvalidFileName ;
						}
					}
					break;
				case 6:
					if(string.Compare(Filename, "clock$",true) == 0)
					{
						return ErrorStatus.eInvalidFileName ;
					}
					break;
				default:
					return ErrorStatus.eOk;
			}
			return ErrorStatus.eOk;;
		}

		/// <summary>
		/// A null path throws on the length check.
		/// </summary>
		public static ErrorStatus IsValidPathname(string Pathname) 
		{
			if (Pathname.Length > 260) 
			{
				return ErrorStatus.eInvalidLength;
			} 

			if (Pathname.Length == 0) 
			{
				return ErrorStatus.eNullFileName;
			} 

			//----Check for valid URL we have not implemetned UNC paths
			char[] invalidPathNameChars = Path.GetInvalidPathChars();
			if (Pathname.IndexOfAny(invalidPathNameChars) >= 0) 
			{
				return ErrorStatus.eInvalidCharacters;
			} 

			// A colon is accepted only once, as the drive separator at index 1: C:\a passes, while
			// ab:c and C:\a:b do not.
			int index = Pathname.IndexOf(':');
			if (index != -1) 
			{
				if (index != 1) 
				{
					return ErrorStatus.eInvalidFileName ;
				}
				
				if (Pathname.IndexOf(':', 2) != -1) 
				{
					return ErrorStatus.eInvalidFileName ;
				}
			}

			// Searching from index 1 lets a leading \\server prefix through but rejects any
			// doubled separator after it, such as C:\a\\b.
			if (Pathname.IndexOf("\\\\", 1) >= 0) 
			{
				return ErrorStatus.eInvalidFileName ;
			}
			return ErrorStatus.eOk ;
		} 


		//
        //  Returns true if the path refers to a non-network drive or to a share
        //  of this machine
        //

		public static bool IsLocal( string s)
		{
			// A drive-letter path is local unless WMI reports a network drive. Any other non-UNC
			// path, including a relative one, counts as local, and a UNC path counts as local only
			// when it names this machine.
			if ( IsHardDrive( s ) ) {
				return ( !( IsNetworkDrive( s ) ) ) ;
			}
	
			if ( !( IsUNC( s ) ) ) {
				return true ;
			}
	
			string strComputer = string.Format ("\\\\{0}\\", Environment.MachineName) ;
			return s.StartsWith(strComputer,
                StringComparison.CurrentCultureIgnoreCase );
		}
	

		/// <summary>
		/// Always returns true. sDrivePath changes only when the path names a share of this
		/// machine; otherwise it keeps the caller's value. Example: \\PC\docs\a.dwg, with share
		/// docs at D:\Docs, becomes D:\Docs\a.dwg.
		/// </summary>
		public static bool UncToLocal( string sUncPath, ref string sDrivePath ) 
		{
			string strComputer = string.Format ("\\\\{0}\\", Environment.MachineName) ;
			if  (sUncPath.StartsWith(strComputer,
                StringComparison.CurrentCultureIgnoreCase)) 
			{
				// Lists this machine's shares through WMI and uses the first one whose UNC prefix
				// matches, ignoring case.
				using ( ManagementObjectSearcher searcher = 
                    new ManagementObjectSearcher("Select * from win32_share") ) 
				{
					foreach ( ManagementObject share in searcher.Get() ) 
					{
						string strShare = string.Format ("\\\\{0}\\{1}", 
							Environment.MachineName, share["Name"].ToString()) ;
						if (  sUncPath.StartsWith(strShare,
							StringComparison.CurrentCultureIgnoreCase) ) 
						{
							sDrivePath = ReplaceEx(sUncPath, strShare, 
								share["Path"].ToString()) ;
							// Collapses any doubled backslash, such as the one formed where a
							// share path ending in a separator meets the rest of the UNC text.
							sDrivePath = sDrivePath.Replace("\\\\", "\\");
							break;
						}
					}
				}
			}
			return true ;
		}


		public static bool IsHardDrive( string s ) 
		{
			// Strings shorter than two characters make Substring throw. Otherwise the second
			// character must be the volume separator and the first a letter A to Z in either case.
			if  ( Convert.ToChar ( s.Substring( 1, 1 ) ) != Path.VolumeSeparatorChar ) 
			{
				return  false ;
			}

			char[] x = s.ToUpper().ToCharArray() ;
			return x[0] >= 'A' && x[0] <= 'Z' ;
		}
	

		public static bool IsUNC( string s )
		{
			return  s.StartsWith( @"\\" ) ;
		}
	

		public static bool IsNetworkDrive( string s ) 
		{
			if ( Convert.ToChar( s.Substring( 1, 1 ) ) != Path.VolumeSeparatorChar ) 
			{
				return false ;
			}
			// Asks WMI for the logical disk with this drive ID; DriveType 4 is the value WMI uses
			// for network drives.
			return  Convert.ToInt32( new ManagementObject( 
                "Win32_LogicalDisk.DeviceID='" + s.Substring( 0, 2 ) + "'")["DriveType"] ) 
                        == 4 ;
		}
	

		/// <summary>
		/// Replaces every occurrence of pattern, ignoring case, while copying the untouched parts
		/// from the original so their case is kept. The buffer allows for the most occurrences that
		/// could fit, original.Length / pattern.Length. For example, 20 characters with an
		/// 8-character pattern and a 10-character replacement give 20 + 2 * 2 = 24 slots.
		/// </summary>
		private static string ReplaceEx( string original, string pattern, string replacement ) 
		{
			int count = 0 , position0 = 0 , position1 = position0 ;
			string upperString = original.ToUpper() ;
			string upperPattern = pattern.ToUpper() ;        
			int inc = ( original.Length / pattern.Length ) *
				( replacement.Length - pattern.Length );
			char[] chars = new char[original.Length + Math.Max( 0, inc )];
            
			while ( ( position1 = upperString.IndexOf ( upperPattern, position0 ) ) != -1 ) 
			{
				for ( int i = position0 ; i < position1 ; ++i ) 
				{
					chars[count++] = original[i];
				}

				for ( int i = 0 ; i < replacement.Length ; ++i ) 
				{
					chars[count++] = replacement[i];
				}
                
				position0 = position1 + pattern.Length ; 
			}

			// If position0 is still 0, no match was found and the original string is returned
			// unchanged.
			if ( position0 == 0 ) 
			{
				return original;
			}

			for ( int i = position0 ; i < original.Length ; ++i ) 
			{
				chars[count++] = original[i];
			}

			return new string ( chars , 0 , count );
		}
	}
}
