using System;
using System.IO;

namespace Autodesk.ProcessPower.ProjectManager
{
	/// <summary>
	/// Base for resolving a stored relative path against a root; subclasses decide via CheckExists
	/// whether a candidate is a file or a folder.
	/// </summary>
	public abstract class RelativePathSolver
	{
		//
		// Current file content
		//       |._____________|
		private string m_strRootPath;
		//
		// Control name content
		//                     |.....|
		private string m_strRelativePath;
		//
		// Absolute name
		// computed content
		//       |._____________________|
		protected string m_strAbsolutePath;

		private static string SINGLE_DOT = ".";
		private static string DOUBLE_DOT = "..";

        // can't default-construct a relative path solver
		protected RelativePathSolver()
		{}	
	
		public RelativePathSolver(string strRootPath)
		{
			m_strRootPath = strRootPath;
			m_strRelativePath = string.Empty;
			m_strAbsolutePath = string.Empty;
		}

		public RelativePathSolver(string strRootPath, string strRelativePath)
		{
			m_strRootPath = strRootPath;
			m_strRelativePath = strRelativePath;
			m_strAbsolutePath = string.Empty;
		}

		public string RootPath
		{
			set{ m_strRootPath = value;}
			get{return m_strRootPath;}
		}
		
		public virtual string RelativePath
		{
			set{ m_strRelativePath = value;}
			get{return m_strRelativePath;}
		}
		
		public string AbsolutePath
		{
			get{return m_strAbsolutePath;}
		}

		protected abstract bool CheckExists(string strPath);

		//
		// This method does the following actions:
		// 1. Verifies that the absolute path in input has as a suffix the
		//    relative path; in other words: the absolute path ends with
		//    the content of the relative path
		// 2. If the first point is true, then it builds upon the root path
		//    the result
		// 3. Checks whether such a path exists (always following the principle): 
		//    in case of true it returns true, it updates the relative path 
		//    storing into it the computed value (something that was not 
		//    there before) and it updates the absolute path with its
		//    computed value.

         // normalizes absolute path to a relative path with given root
		public virtual bool Normalize(string strAbsolutePath)
		{
			//
			// Step 0: Prepare
			bool bSucceeded = false;			
			char CharSeparator = Path.DirectorySeparatorChar;

			//
			// Step 1: Checks input data
            string[] absTokens = strAbsolutePath.Split(CharSeparator);
			// Split never returns null, so the null test below cannot fire; an empty relative path
			// still yields one empty token.
			string[] relTokens = m_strRelativePath.Split(CharSeparator);
			if ((absTokens == null) || (relTokens == null))
			{
				return false;
			}

			//
			// Step 2: Minimal check
			int currRelTokensIdx = relTokens.Length - 1;
			int currAbsTokensIdx = absTokens.Length - 1;

			if ((currRelTokensIdx < 0) || (currAbsTokensIdx < 0))
			{
				return false;
			}

			//
			// Step 3: Tokenizes the input and compares them
			// Algorithm is to start from the last token position.
			//    If the last token is the same text (even in different case) does
			//    go ahead. Once we reach the beginning of the relative path pointer:
			//      If the pointer to abs path is somewhere inside the path, then we have a match
			//      If the pointer to abs path is at the beginning of the path, consider it as a non match
			//    Else
			//      If the last token is equal to '.' symbol, advance but keep checking
			//      If the last token is equal to '..' symbol, advance in both and keep checking

			string strSingleDot = SINGLE_DOT;
			string strDoubleDot = DOUBLE_DOT;
			// Stays true unless a token pair differs or the absolute path runs out first; only
			// then does FindBestCandidate run.
			bool bBackTrack = true;
			bool bMatched = false;

			// Added condition "currAbsTokensIdx >= 0" to terminate loop when
			// the relative path is longer than the absolute path. 
			while ((currRelTokensIdx >= 0) && (currAbsTokensIdx >= 0))
			{
				// Check the last token of both paths
				string strAbs = absTokens[currAbsTokensIdx];
				string strRel = relTokens[currRelTokensIdx];

				//
				// Step 4: Start normalizing token by token
				//         Loop until the whole current relative path
				//         has been normalized 

				if (string.Compare(strRel, strSingleDot) == 0)
				{
					// Advance index through the relative path
					currRelTokensIdx --;
					// A '.' consumes no absolute token, but it still counts as a match so that a
					// path of only dots reaches FindBestCandidate.
					bMatched    = true;
					continue;
				}
				//
				// In this case, the relative path has a inner '..'
				//     Step 1. The abs path pointer should move in advance 
				//     while the relative path should move one step back
				//
				if (string.Compare(strRel, strDoubleDot) == 0)
				{
					currRelTokensIdx --;
					
					// No more tokens to proceed
					if (currAbsTokensIdx > 0)
					{
						// Index 0 is never passed, so a run of '..' longer than the absolute path
						// stops at its first token instead of going negative.
						currAbsTokensIdx--;					
					}
					
					bMatched    = true;
					continue;
				}
				//
				// The two current (auto-advancing) abs/rel pair 
				// of token are different. We should stop here
				// and check whether there is a match or not.
				//
				if (string.Compare(strRel, strAbs, true) != 0)
				{
					// Here we have a pair of tokes that do not
					// match. Nevertheless, this does not mean
					// yet that there is no match since the previous
					// labels could.
					bBackTrack = false;
					// Comparison is case-insensitive, so "Plant\A.dwg" matches "plant\a.DWG".
					break;
				}
				
				bMatched = true;
				// Jump to the next element
				currRelTokensIdx--;	
				currAbsTokensIdx--;

				// No more tokens to proceed
				if (currAbsTokensIdx < 0 && currRelTokensIdx >= 0)
				{
					// The absolute path is shorter than the relative one, so it cannot end with
					// it.
					bBackTrack = false;
					break;
				}
			}

			//
			// Step 5: At this point we need to conclude the analysis
			//         by checking whether a normalize path can be created
			//         and produced by evaluating different sub-trees of
			//         the supposed relative path
			if ((bBackTrack == true) && (bMatched == true))
			{
				// Candidates are built from the absolute tokens, not the relative ones; the stored
				// relative path is replaced by whatever suffix is found.
				bSucceeded = FindBestCandidate(absTokens);
			}
			return bSucceeded;
		}

		///
		///<summary>Find the longest tree that can be computed between the 
		///parent path and the new given relative name</summary>
		///<returns>True/false upon success/failure
		///upon true: sets the member Absolute and Relative path 
		///</returns>
		private bool FindBestCandidate(string[] relTokens)
		{
			//
			// Init working data
			bool bSucceeded = false;
			string strComposedRelativeTree = string.Empty;

			//
			// Let us try backwards to compose a path
			// and then add the relative to the parent
			for (int Ctr = relTokens.Length - 1; Ctr >= 0; --Ctr)
			{
				//
				// Just compose
				strComposedRelativeTree = Path.Combine(relTokens[Ctr], strComposedRelativeTree);

				//
				// Concatenate them (relative will follow the parent path)
				string strAbsolutePath = Path.Combine(m_strRootPath, strComposedRelativeTree);

				//
				// Test whether this is an existing path
				if (CheckExists(strAbsolutePath))
				{
					bSucceeded = true;

					// Update relative name and absolute name
					m_strRelativePath = strComposedRelativeTree;
					m_strAbsolutePath = strAbsolutePath;
					break;
				}
			}

			return bSucceeded;
		}
	}

	public class FileRelativePathSolver : RelativePathSolver
	{
		// forbid the parent default constructor but
		// keep providing this constructor
		private FileRelativePathSolver()
		{}	
	
		public FileRelativePathSolver(string strRootPath)
			: base(strRootPath)
		{}

		public FileRelativePathSolver(string strRootPath, string strRelativePath)
			: base(strRootPath, strRelativePath)
		{}

		protected override bool CheckExists(string strPath)
		{
			return File.Exists(strPath);
		}
	}

	public class DirectoryRelativePathSolver : RelativePathSolver
	{
		// forbid the parent default constructor but
		// keep providing this constructor
		private DirectoryRelativePathSolver()
		{}	
	
		public DirectoryRelativePathSolver(string strRootPath)
			: base(strRootPath)
		{}

		/// <summary>
		/// Trailing separators are stripped so the last token is the folder name, not an empty
		/// string that would never match.
		/// </summary>
		public DirectoryRelativePathSolver(string strRootPath, string strRelativePath)
			: base(strRootPath, RemoveTrailingSeparator(strRelativePath))
		{}

		public override string RelativePath
		{
			set{base.RelativePath = RemoveTrailingSeparator(value);}
			get{return base.RelativePath;}
		}

		public override bool Normalize(string strAbsolutePath)
		{
			return base.Normalize(RemoveTrailingSeparator(strAbsolutePath));
		}

		protected override bool CheckExists(string strPath)
		{
			return Directory.Exists(strPath);
		}
		
		private static string RemoveTrailingSeparator(string strPath)
		{
			// The counter only bounds the loop; each pass checks the current last character and
			// drops it, so "a\\\" becomes "a" and a string of only separators becomes empty.
			for (int Ctr = strPath.Length; Ctr > 0; Ctr--)
			{
				if (strPath[strPath.Length - 1] != Path.DirectorySeparatorChar)
				{
					break;
				}

				// Drop the trailing separator
				strPath = strPath.Substring(0, strPath.Length - 1);
			}
			return strPath;
		}		
	}
}
