/*
 * Moves project resources between the local project folder and a document server, brings drawings
 * into the local workspace, resolves duplicated-tag sync conflicts, and maintains drawing custom
 * property and work history tables in the project database. Upload methods map a section to a
 * relative path and mirror it as server folders through CreateFolderCheck, while download methods
 * write server files back under OwnerPlantProject.ProjectFolderPath. Workspace resolution acts
 * only when a document service other than "Default" is present and signed in. It can be cancelled
 * through the DocFileDownloading event, and each download is wrapped in show and hide progress
 * events. Most methods swallow exceptions or report them through FireErrorOccurred rather than
 * throwing.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Xml.Serialization;
using Autodesk.AutoCAD.DatabaseServices;


using Autodesk.ProcessPower.AecDwgConnectivity;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Queries;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using Autodesk.ProcessPower.DataObjects.Synchronization.ProjectRestore;
using Autodesk.ProcessPower.Installer;
using Autodesk.ProcessPower.PnPDataLinks;
using System.IO;
using System.Collections.Specialized;
using Autodesk.ProcessPower.SyncExtension;
using System.Windows.Forms;
using System.ComponentModel;


namespace Autodesk.ProcessPower.ProjectManager
{
	#region Class Project
	///	<summary>
	///	Helper class that represents a Project type.
	///	</summary>
	public abstract partial class Project : XmlDocument
    {
        #region Local workspace rules for sync extension
        /// <summary>
		/// Get the resolver to control the synchronization behaviour between the workspace and master data,
		/// please override by necessary
        /// </summary>
        [XmlIgnore]
        public virtual PnPSyncDirectFilteredConflictResolver LocalWorkspaceConflictResolver
        {
            get
            {
                // A new resolver is built on every get: changes flow one way from the local
                // workspace to the server, and conflicts are settled in favour of the server copy.
                // Subclasses can override the property to change either setting.
                return new PnPSyncDirectFilteredConflictResolver(PnPSyncDirection.DIRECTION_ONEWAY_LOCALWORKSPACE2SERVER,
                                                                 PnPSyncConflictResolution.RESOLUTION_FROMSERVER);
            }
        }
        #endregion

        #region Working with plant project resources

        /// <summary>
        /// Resolves the section to a relative directory, mirrors it as a server folder under
        /// prjfolder, then adds each local file matching wcard to that folder. An empty relative
        /// directory uploads nothing.
        /// </summary>
        protected internal void UploadProjectDirectory(DocumentServer srv, DocFolder prjfolder, string section, string wcard)
		{
			// Any exception ends the upload without being reported, and files added before the
			// failure are not undone here.
			try
			{
				string     reldir = getProjectDirectoryRelative(section);
				if(!string.IsNullOrEmpty(reldir))
				{
					// The server folder is created before the local directory is checked, so it
					// can exist on the server even when the local directory is missing.
					DocFolder  refolder = CreateFolderCheck(srv, prjfolder, reldir);
					string     dir      = getProjectDirectory(section);
					if(Directory.Exists(dir))
					{
						DirectoryInfo dirinf  = new DirectoryInfo(dir); 
						// GetFiles with a pattern searches only the top directory, so with wcard
						// "*.xml" files in subdirectories are not uploaded.
						FileInfo[]		file_list = dirinf.GetFiles(wcard);
						if(file_list!=null) 
						{
							foreach(FileInfo file in file_list)
							{
								// Each file keeps its local name inside the mirrored server
								// folder.
								srv.AddFile(refolder, file.Name, file.FullName, string.Empty);
							}
						}
					}
				}
			}
			catch (System.Exception)
			{
			}
		}

		/// <summary>
		/// Returns the full local paths of the files matching wcard in the section's directory. The
		/// list is empty, never null, when the relative directory is empty or the directory does
		/// not exist.
		/// </summary>
		protected internal List<string> CollectProjectDirectoryFileNames(string section, string wcard)
		{
			List<string> filenames= new List<string>();	
			string     reldir = getProjectDirectoryRelative(section);
			if(!string.IsNullOrEmpty(reldir))
			{
				// Unlike the upload methods, this has no try block, so I/O exceptions from the
				// directory listing reach the caller.
				string     dir    = getProjectDirectory(section);
				if(Directory.Exists(dir))
				{
					DirectoryInfo dirinf  = new DirectoryInfo(dir); 
					FileInfo[]		file_list = dirinf.GetFiles(wcard);
					if(file_list!=null) 
					{
						foreach(FileInfo file in file_list)
						{
							filenames.Add(file.FullName);
						}
					}
				}
			}
			return(filenames);

		}
		protected internal string CollectProjectFileName(string section)
		{
			// Delegates to getProjectFile, so the result is whatever that lookup produces for the
			// section.
			return(getProjectFile(section));
		}
		/// <summary>
		/// Get the full file name of a project file retrived by relative name
		/// </summary> 
		protected internal string CollectProjectFileByRelativeName(string relname)
		{
			// Path.Combine joins relname under the project folder, but a rooted relname is
			// returned as it stands.
			return(Path.Combine(OwnerPlantProject.ProjectFolderPath, relname));
		}

		/// <summary>
		/// The directory part of the section's relative path picks the server subfolder. For
		/// "Reports/a.xml" the folder "Reports" is created or found, and "a.xml" is added to it. A
		/// path with no directory part is added straight to prjfolder.
		/// </summary>
		protected internal void UploadProjectFile(DocumentServer srv, DocFolder prjfolder, string section)
		{
			try
			{
				// No local existence check is made here, unlike UploadProjectFileByRelativeName,
				// so a missing file surfaces only as an exception that the catch swallows.
				string     pfile  = getProjectFile(section);
				string     reldir = Path.GetDirectoryName(getProjectFileRelative(section));
				DocFolder  refolder = prjfolder;
				if(!string.IsNullOrEmpty(reldir))
				{
					refolder = CreateFolderCheck(srv, prjfolder, reldir);
				}
				// When the folder cannot be resolved to a non-null DocFolder, nothing is uploaded.
				if(refolder != null)
				{
					srv.AddFile(refolder, Path.GetFileName(pfile), pfile, string.Empty);
				}
			}
			catch(System.Exception)
			{
			}
		}
		/// <summary>
		/// Same mapping as UploadProjectFile, but the path comes straight from relname and the
		/// upload is skipped when the local file does not exist.
		/// </summary>
		protected internal void UploadProjectFileByRelativeName(DocumentServer srv, DocFolder prjfolder, string relname)
		{
			try
			{
				string pfile  = Path.Combine(OwnerPlantProject.ProjectFolderPath, relname);
				string reldir = Path.GetDirectoryName(relname);
				if(File.Exists(pfile))
				{
					DocFolder refolder = prjfolder;
					if(!string.IsNullOrEmpty(reldir))
					{
						refolder = CreateFolderCheck(srv, prjfolder, reldir);
					}
					if(refolder != null)
					{
						srv.AddFile(refolder, Path.GetFileName(pfile), pfile, string.Empty);
					}
				}
			}
			catch(System.Exception)
			{
			}
		}
		/// <summary>
		/// Hidden from property browsers. It makes sure the local section directory exists through
		/// CreateLocalDir, looks up the server folder by the same relative path, and downloads the
		/// latest version of each file into it.
		/// </summary>
		[Browsable(false)]
		public void DownloadProjectDirectory(DocumentServer srv, string section)
		{
			try
			{
				string projdir = OwnerPlantProject.ProjectFolderPath;
				string reldir  = getProjectDirectoryRelative(section);

				CreateLocalDir(section);

				DocFolder refolder = srv.GetDocFolder(reldir);
				if(refolder != null)
				{
					// Only DocFile items are downloaded; other item kinds, such as subfolders, are
					// skipped, so only one folder level is copied.
					foreach(DocItem item in srv.GetDocItems(refolder))
					{
						// With a project folder "Proj", reldir "Reports" and item "a.xml", the
						// target is "Proj\Reports\a.xml", the same relative layout as on the
						// server.
						string fname = Path.Combine(projdir, reldir, item.Name);
                        if (item is DocFile)
						{
							DocFile doc   = item as DocFile;
							DocVersion ver = srv.GetLatestDocumentVersion(doc);
							// Files with no latest version on the server are skipped silently.
							if(ver != null)
							{
								srv.DownloadDocVersion(doc, ver, fname);
							}
						}
					}
				}
			}
			catch (System.Exception)
			{
			}
		}
		/// <summary>
		/// Downloads one section file to the same relative path under the project folder, creating
		/// the local folder only when the relative path has a directory part.
		/// </summary>
		protected internal void DownloadProjectFile(DocumentServer srv, string section)
		{
			try
			{
				string projdir = OwnerPlantProject.ProjectFolderPath;
				string relpath = getProjectFileRelative(section);
				string reldir  = Path.GetDirectoryName(relpath);
				if(!string.IsNullOrEmpty(reldir))
				{
					CreateLocalFolder(projdir, reldir);
				}
				// The server file is looked up by the relative path itself, so server and local
				// layouts must match.
				DocFile doc = srv.GetDocFile(relpath);
				if(doc != null)
				{
					string fname = Path.Combine(projdir, relpath);
					DocVersion ver = srv.GetLatestDocumentVersion(doc);
					if(ver != null)
					{
						srv.DownloadDocVersion(doc, ver, fname);
					}
				}
			}
			catch (System.Exception)
			{
			}
		}
		/// <summary>
		/// Same as DownloadProjectFile but driven by an explicit relative path. Here
		/// CreateLocalFolder is called even when relpath has no directory part.
		/// </summary>
		protected internal void DownloadProjectFileByRelativeName(DocumentServer srv, string relpath)
		{
			try
			{
				string projdir = OwnerPlantProject.ProjectFolderPath;
				string reldir  = Path.GetDirectoryName(relpath);
				CreateLocalFolder(projdir, reldir);
				DocFile doc= srv.GetDocFile(relpath);
				if(doc != null)
				{
					string fname = Path.Combine(projdir, relpath);
					DocVersion ver = srv.GetLatestDocumentVersion(doc);
					if(ver != null)
					{
						srv.DownloadDocVersion(doc, ver, fname);
					}
				}
			}
			catch (System.Exception)
			{
			}
		}
		#endregion

        #region Drawing checkout methods
        /// <summary>
        /// Checks if file resides in local workspace
        /// </summary>
        /// <param name="oFile">The file object</param>
        /// <returns>Value that indicates if file exists</returns>
        public bool IsFileExistInWorkspace(PnPProjectFile oFile)
        {
            // Starts from the file's resolved path. Only a non-"Default" service with the file
            // under document control switches to the local workspace path. Sign-in is not required
            // here, unlike GetResolvedWorkspaceFilePath.
            DocumentServer dsrv = OwnerPlantProject.DocumentService;
            string workspacePath = oFile.ResolvedFilePath;
            if (dsrv != null && string.CompareOrdinal(dsrv.Name, "Default") != 0)
            {
                if (dsrv.IsUnderDocumentControl(oFile))
                {
                    workspacePath = dsrv.LocalResolvedFilePath(oFile);
                }
            }

            // The existence check uses the same 3000 argument as every other FileExists call in
            // this file.
            if (Autodesk.ProcessPower.Common.FileExistsChecker.FileExists(workspacePath,3000))
                return true;
            return false;
        }
		/// <summary>
		/// Gets resolved local file path for file. If file is under source control and not up-to-date then
		/// it is going to be downloaded from server if requested.
		/// </summary>
		/// <param name="oFile">The file object</param>
		/// <param name="bDownload">Indicates if file needs to be downloaded from server</param>
		/// <returns>String file name</returns>
		public string GetResolvedWorkspaceFilePath(PnPProjectFile oFile, bool bDownload)
        {
            // Passing bDownload twice means that asking for a download also pulls the drawing's
            // related xrefs.
            return GetResolvedWorkspaceFilePath(oFile, bDownload, bDownload);
        }

        public string GetResolvedWorkspaceFilePath(PnPProjectFile oFile, bool bDownload, bool bResolveRelated)
        {
            // The convenience overloads never request a checkout.
            return GetResolvedWorkspaceFilePath(oFile, bDownload, bResolveRelated, false);
        }



        /// <summary>
        /// Returns the local path of the drawing, first downloading missing or outdated files and
        /// optionally checking it out. An empty string means a DocFileDownloading handler cancelled
        /// the operation. Errors are reported through FireErrorOccurred and the path is still
        /// returned.
        /// </summary>
        public string GetResolvedWorkspaceFilePath(PnPProjectFile oFile, bool bDownload, bool bResolveRelated, bool bCheckout)
        {
            DocumentServer dsrv = OwnerPlantProject.DocumentService;
            // This path is returned unchanged when there is no service, when it is "Default", when
            // it is not signed in, or when the file is not under document control.
            string workspacePath = GetLocalResolvedFilePath(oFile);

            if (dsrv != null && string.CompareOrdinal(dsrv.Name, "Default") != 0 && dsrv.SignedIn)
            {
                if (dsrv.IsUnderDocumentControl(oFile))
                {
                    if (bCheckout)
                    {
                        // A file already checked out by the current user needs no checkout, so the
                        // flag is cleared and only downloading is considered.
                        if (dsrv.CheckedOutByMe(oFile))
                        {
                            bCheckout = false;
                        }
                        else
                        {
                            DocFile df = dsrv.GetDocFile(oFile);
                            // An unknown server file, or one checked out by someone else, is
                            // reported as an error. The method then goes on without a checkout;
                            // df?.CheckedOutBy puts null into the message when df is null.
                            if (df == null || df.CheckedOut)
                            {
                                FireErrorOccurred(new ProjectErrorOccurredEventArgs(this, string.Format(LocalResources.IDS_ERROR_CHECKOUT_DWG, workspacePath, df?.CheckedOutBy), null));
                                bCheckout = false;
                            }
                        }
                    }



                    // revisions collects the guids whose head revision must be downloaded.
                    // relatedFiles lists what the DocFileDownloading event shows to handlers.
                    StringCollection revisions = new StringCollection();
                    List<RelatedCheckOutFile> relatedFiles = new List<RelatedCheckOutFile>();
                    if (bDownload)
                    {
                        try
                        {
                            List<ProjectFileAssociation> associations = new List<ProjectFileAssociation>();
                            List<ProjectFileAssociation> xrefs = new List<ProjectFileAssociation>();
                            // Without bResolveRelated the association list stays empty, so xrefs
                            // is empty when the related files are collected.
                            if (bResolveRelated)
                            {
                                associations = DocumentManagementUtils.CollectFilesForCheckOut(oFile);

                            }

                            foreach (ProjectFileAssociation assoc in associations)
                            {
                                // Only associations of type "XREF", compared without regard to
                                // case ("xref" also matches), count as related downloads.
                                if (string.Compare(assoc.AssocType, "XREF", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    xrefs.Add(assoc);
                                }
                            }
                            relatedFiles = DocumentManagementUtils.CollectRelatedFilesNeedDownload(oFile,
                                                                                                   xrefs,
                                                                                                   revisions,
                                                                                                   true,
                                                                                                   true);
                        }
                        catch (System.Exception ex)
                        {
                            // A failure while collecting related files is reported, and the method
                            // continues with whatever revisions already holds.
                            FireErrorOccurred(new ProjectErrorOccurredEventArgs(this, ex.Message, ex));
                        }
                    }

                    // Work is needed when the local file is missing, when any related file is out
                    // of date, or when a checkout is still requested.
                    if ((!Autodesk.ProcessPower.Common.FileExistsChecker.FileExists(workspacePath, 3000) || 
                            revisions.Count > 0) || bCheckout)
                    {
                        try
                        {
                            DocFile df = dsrv.GetDocFile(oFile);
                            DocVersion dv = dsrv.GetLatestDocumentVersion(oFile);

                            // The drawing itself is appended to the list of files about to be
                            // fetched, so handlers see it alongside its xrefs.
                            relatedFiles.Add(new RelatedCheckOutFile(workspacePath, 
                                                                     df, dv, 
                                                                     oFile, 
                                                                     "XREF", false));

                            DocFileDownloadingEventArgs e = new DocFileDownloadingEventArgs(oFile,df,workspacePath, 
                                                                                            relatedFiles);
                            OnDocFileDownloading(e);
                            // Handlers can set Cancel to stop both the download and the checkout.
                            if (!e.Cancel)
                            {
                                // The drawing's own guid is queued only when it is missing locally
                                // and no checkout is pending. With a checkout pending, only the
                                // CheckOut call below acts on the drawing.
                                if (!Autodesk.ProcessPower.Common.FileExistsChecker.FileExists(workspacePath, 3000) && !bCheckout)
                                {
                                    revisions.Add(oFile.Guid);
                                }
                                DownloadProgressEventArgs args = new DownloadProgressEventArgs();
                                // The finally block pairs every show with a hide, even when the
                                // download or checkout throws.
                                OwnerPlantProject.FireShowDownloadProgress(args);
                                PnPSyncConflicts conflicts = null;

                                try
                                {
                                    if (revisions.Count > 0)
                                    {
                                        dsrv.DownloadHeadRevision(this, revisions, true, null, out conflicts);
                                    }
                                    if (bCheckout)
                                    {
                                        // When both calls run, this call overwrites conflicts, so
                                        // only the checkout's conflicts are examined below.
                                        dsrv.CheckOut(oFile, string.Empty, true, null, out conflicts);
                                    }
                                }
                                finally
                                {
                                    OwnerPlantProject.FireHideDownloadProgress(args);
                                }

                                // Only the first conflict is inspected, and only a SYNC_ERROR
                                // status turns into a reported download error.
                                if ((conflicts != null) && (conflicts.Count > 0) && 
                                    (conflicts[0].Status == PnPSyncConflict.SYNC_ERROR))
                                {
                                    System.Exception err = null;
                                    err = conflicts[0].Error;
                                    FireErrorOccurred(new ProjectErrorOccurredEventArgs(this, 
                                                                string.Format(LocalResources.IDS_ERROR_DOWNLOAD_DWG, 
                                                                              workspacePath), err));
                                }
                            }
                            else
                            {
                                // The empty string tells callers that the download was cancelled.
                                workspacePath = string.Empty;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // Exceptions from the server calls are reported; workspacePath is
                            // still returned as it stood.
                            ProjectErrorOccurredEventArgs args = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                            FireErrorOccurred(args);
                        }
                    }

                }
            }
            return workspacePath;
        }

        /// <summary>
        /// Resolved multiple drawings at a single call
        /// </summary>
        /// <param name="oFiles"></param>
        /// <returns></returns>
        public bool ResolvedWorkspaceFiles(PnPProjectFile[] oFiles)
        {
            // Batch form of workspace resolution. Revisions from all the drawings are gathered
            // first, then a single event and a single download cover them all. Returns false only
            // when a handler cancels, and true otherwise, including when there is nothing to do or
            // an error was reported.
            DocumentServer dsrv = OwnerPlantProject.DocumentService;
            StringCollection revisions = new StringCollection();
            List<RelatedCheckOutFile> relatedFiles = new List<RelatedCheckOutFile>();


            if (dsrv == null || string.CompareOrdinal(dsrv.Name, "Default") == 0)
            {
                return true;
            }
            if (!dsrv.SignedIn)
            {
                return true;
            }

            foreach (PnPProjectFile oFile in oFiles)
            {
                // Files outside document control are skipped. Related xrefs are always collected
                // here, since there is no flag to turn that off.
                if (dsrv.IsUnderDocumentControl(oFile))
                {
                    string workspacePath = dsrv.LocalResolvedFilePath(oFile);
                    List<ProjectFileAssociation> associations = DocumentManagementUtils.CollectFilesForCheckOut(oFile);

                    List<ProjectFileAssociation> xrefs = new List<ProjectFileAssociation>();

                    foreach (ProjectFileAssociation assoc in associations)
                    {
                        if (string.Compare(assoc.AssocType, "XREF", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            xrefs.Add(assoc);
                        }
                    }

                    StringCollection tRevisions = new StringCollection();
                    List<RelatedCheckOutFile> tRelatedFiles = DocumentManagementUtils.CollectRelatedFilesNeedDownload(oFile,
                                                                                                                           xrefs,
                                                                                                                           tRevisions,
                                                                                                                           true,
                                                                                                                           true);
                    // A drawing missing locally is listed for handlers and its own guid is queued
                    // for download.
                    if (!Autodesk.ProcessPower.Common.FileExistsChecker.FileExists(workspacePath, 3000))
                    {
                        DocFile df = dsrv.GetDocFile(oFile);
                        DocVersion dv = dsrv.GetLatestDocumentVersion(oFile);

                        relatedFiles.Add(new RelatedCheckOutFile(workspacePath, df, dv, oFile, "XREF", false));
                        revisions.Add(oFile.Guid);
                    }

                    // The per-file related entries and revisions are merged into the shared lists
                    // that feed the single download below.
                    relatedFiles.AddRange(tRelatedFiles);
                    foreach (string s in tRevisions)
                    {
                        revisions.Add(s);
                    }
                }
            }

            if (revisions.Count > 0)
            {
                try
                {

                    // The event carries no single file or path because it stands for every queued
                    // drawing at once.
                    DocFileDownloadingEventArgs e = new DocFileDownloadingEventArgs(null, null, string.Empty, relatedFiles);
                    OnDocFileDownloading(e);
                    if (e.Cancel)
                        return false;
                    if (revisions.Count > 0)
                    {

                        DownloadProgressEventArgs args = new DownloadProgressEventArgs();
                        OwnerPlantProject.FireShowDownloadProgress(args);
                        try
                        {
                            PnPSyncConflicts bConflicts = null;
                            dsrv.DownloadHeadRevision(this, revisions, true, null, out bConflicts);
                        }
                        finally
                        {
                            OwnerPlantProject.FireHideDownloadProgress(args);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    ProjectErrorOccurredEventArgs args = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                    // Errors from the event or the download are reported, and the method still
                    // returns true.
                    FireErrorOccurred(args);
                }
            }
            return true;

        }

        /// <summary>
        /// Forwards to the owning plant project. Subclasses may override it to handle the event
        /// themselves.
        /// </summary>
        protected virtual void OnDocFileDownloading(DocFileDownloadingEventArgs args)
        {
            OwnerPlantProject.FireDocFileDownloading(args);
        }
        #endregion

        /// <summary>
        /// Method implements tags conflict resolution according to 'old' tag override policy
        /// </summary>
        /// <param name="conflicts"></param>
        public void OverrideTargetConflictTags(PnPSyncConflicts conflicts)
        {
            try
            {
                // Handles only duplicated-tag conflicts. The row already holding the tag has "?"
                // appended, so "P-101" becomes "P-101?", and the incoming row named in the
                // conflict takes the original tag. Every changed row id is accepted in one call at
                // the end.
                PnPDatabase db = DataLinksManager.GetPnPDatabase();
                // Each pair maps a table kind to the column that holds its tag. GetTagColumn picks
                // the first pair whose kind matches.
                List <KeyValuePair<string,string>> tagcolumns = DataLinksManager.GetTagEnlistedColumns(TAGREGISTRYTABLE);
                PnPRowIdArray accepttracker = new PnPRowIdArray();
                for(int itr=0; itr<conflicts.Count; itr++)
                {
                    PnPSyncConflict conflict = conflicts[itr];
                    //resolve targetted duplicated only
                    if (conflict.Status == DataLinksManager.DLM_DUPLICATED_TAG)
                    {
                        TagConflictData state = conflict.Data as TagConflictData;
                        // Conflicts whose table is not in the local database are left unresolved.
                        if (db.Tables.Contains(state.TableName))
                        {
                            int otag = DataLinksManager.FindRowByTag(TAGREGISTRYTABLE, state.TagValue);
                            // -1 means no row in the tag registry holds this tag, so there is
                            // nothing to rename.
                            if (otag != -1)
                            {
                                PnPRow orow = db.GetRow(otag);
                                if (orow != null)
                                {
                                    PnPTable otable = orow.Table;
                                    string tagcol = GetTagColumn(db, tagcolumns, otable);
                                    if (!string.IsNullOrEmpty(tagcol))
                                    {
                                        orow[tagcol] = string.Format("{0}?", state.TagValue);
                                        accepttracker.AddLast(otag);
                                    }
                                    // The incoming row is handled only after the existing row has
                                    // been found; a RowId of -1 means there is no incoming row to
                                    // update.
                                    if(state.RowId != -1)
                                    {
                                        PnPRow brow = db.GetRow(state.RowId);
                                        if(brow != null)
                                        {
                                            PnPTable btable = brow.Table;
                                            string btagcol = GetTagColumn(db, tagcolumns, btable);
                                            if (!string.IsNullOrEmpty(btagcol))
                                            {
                                                brow[btagcol] = state.TagValue;
                                                accepttracker.AddLast(state.RowId);
                                            }
                                            // Status 1 is set whenever the incoming row exists,
                                            // even when no tag column was found for its table.
                                            state.Status = 1;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // AcceptChanges runs only when at least one tag was actually rewritten.
                if (accepttracker.Count > 0)
                {
                    db.AcceptChanges(accepttracker);
                }
            }
            catch (System.Exception ex)
            {
                ProjectErrorOccurredEventArgs args = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                // Any failure is reported through FireErrorOccurred rather than thrown.
                FireErrorOccurred(args);
            }
        }
        /// <summary>
        /// Helper method that locates proper tag column for the row belonging to the table
        /// </summary>
        /// <param name="tagcolumns"></param>
        /// <param name="tab"></param>
        /// <returns></returns>
        private string GetTagColumn(PnPDatabase db, List<KeyValuePair<string, string>> tagcolumns, PnPTable tab)
        {
            //enumerate embedded tags
            foreach (KeyValuePair<string, string> kvp in tagcolumns)
            {
                // Order matters: the first kind the table IsKindOf wins. An empty string result
                // tells the caller to skip writing a tag.
                if (tab.IsKindOf(kvp.Key))
                {
                    return kvp.Value;
                }
            }
            return string.Empty;
        }

        internal StringCollection GetReportFileNames(XmlDocument doc)
        {
            // Reads the report query file names from the given project XML, not from this
            // document.
            return GetFileNamesFromElement(doc, "/Project/ReportQueryFiles");
        }
        internal StringCollection GetImexSettingsFileNames(XmlDocument doc)
        {
            return GetFileNamesFromElement(doc, "/Project/ImportExportSettingsFiles");
        }

        /// <summary>
        /// Selects the element by an absolute XPath and returns the file name part of each child's
        /// fileName attribute; for example "Queries\q1.xml" gives "q1.xml". A missing element gives
        /// an empty collection. A child without the attribute makes GetNamedItem return null, and
        /// reading Value then throws.
        /// </summary>
        internal StringCollection GetFileNamesFromElement(XmlDocument doc, string nodename)
        {
            StringCollection rs = new StringCollection();
            XmlNode n = doc.SelectSingleNode(nodename);
            if(n != null)
            {
                if (n.HasChildNodes)
                {
                    foreach (XmlNode fn in n.ChildNodes)
                    {
                        XmlAttributeCollection coll = fn.Attributes;
                        rs.Add(Path.GetFileName(coll.GetNamedItem("fileName").Value));
                    }
                }
            }
            return rs;
        }

        #region Drawing custom properties handling
        /// <summary>
        /// Creates custom drawing properties table, in the event
        /// table isn't already created
        /// Returns true if the current call has created the table and false otherwise
        /// </summary>
        /// <returns></returns>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool CreateDrawingCustomPropertiesTable()
        {
            // Builds the custom properties table derived from PnPBase, with four string columns of
            // length 255, adds it to the database, and then indexes PnPDrawingGuid, the column
            // every select in this region filters on. Returns true only when this call created the
            // table; an existing table is left as it is.
            PnPDatabase db = DataLinksManager.GetPnPDatabase();
            PnPTable baseTable = db.Tables[PnPDatabase.PnPBase];
            if (!db.Tables.Contains(DWGCUSTOMTABLENAME))
            {
                PnPTable tbl = new PnPTable(DWGCUSTOMTABLENAME, baseTable, false);

                PnPColumn colDwgGuid = new PnPColumn("PnPDrawingGuid", typeof(string), 255);
                tbl.Columns.Add(colDwgGuid);

                PnPColumn colName = new PnPColumn("Name", typeof(string), 255);
                tbl.Columns.Add(colName);

                PnPColumn colDescr = new PnPColumn("Description", typeof(string), 255);
                tbl.Columns.Add(colDescr);

                PnPColumn colValue = new PnPColumn(DWGCUSTPROPVALUECOLUMN, typeof(string), 255);
                tbl.Columns.Add(colValue);

                db.Tables.Add(tbl);

                StringCollection lstCols = new StringCollection();
                lstCols.Add("PnPDrawingGuid");

                PnPTableIndex idx = new PnPTableIndex(DWGCUSTPROPIDXNAME, DWGCUSTOMTABLENAME, lstCols);
                db.CreateIndex(idx);

                return true;
            }
            return false;
        }
        /// <summary>
        /// Removes drawing custom properties tied to the drawing guid
        /// </summary>
        /// <param name="sGuid">Drawing Guid</param>
        public void RemoveDrawingCustomProperties(string sGuid)
        {
            // A null or empty guid is a no-op, so it cannot match and delete rows with an empty
            // drawing guid.
            if (string.IsNullOrEmpty(sGuid))
                return;

            PnPDatabase db = DataLinksManager.GetPnPDatabase();
            // The tracker is declared outside the try block so the catch can reject exactly the
            // rows deleted before the failure.
            PnPRowIdArray lstDone = new PnPRowIdArray();
            try
            {
                PnPRow[] rows = SelectCustomPropertiesRows(sGuid);

                if (rows != null && rows.Length > 0)
                {
                    //if there are any rows to delete
                    foreach (PnPRow row in rows)
                    {
                        //add row to track
                        lstDone.AddLast(row.RowId);

                        //delete the row
                        row.Delete();
                    }
                    //accept changes to push this to master database
                    db.AcceptChanges(lstDone);
                }
            }
            catch (System.Exception ex)
            {
                //if exception, reject changes
                db.RejectChanges(lstDone);
                //and fire error event
                ProjectErrorOccurredEventArgs args = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(args);
            }
        }

        /// <summary>
        /// Never returns null. If an exception occurs, the list holds whatever was converted before
        /// it, which may be nothing.
        /// </summary>
        internal List<DrawingCustomProperty> GetDrawingCustomPropertiesAsList(string sGuid)
        {
            List<DrawingCustomProperty> lstCustomProps = new List<DrawingCustomProperty>();
            try
            {
                PnPRow[] rows = SelectCustomPropertiesRows(sGuid);

                if (rows != null)
                {
                    foreach (PnPRow row in rows)
                    {
                        DrawingCustomProperty oCustomProp = RowToCustomProperty(row);
                        lstCustomProps.Add(oCustomProp);
                    }
                }
            }
            catch (System.Exception)
            {
            }
            return lstCustomProps;
        }
        public DrawingCustomProperty[] GetDrawingCustomProperties(string sGuid)
        {
            List<DrawingCustomProperty> lst = GetDrawingCustomPropertiesAsList(sGuid);
            // The list helper never returns null, so in practice the array always mirrors the
            // list, possibly empty.
            if (lst == null)
                return new DrawingCustomProperty[0];
            return lst.ToArray();

        }

        /// <summary>
        /// Sets (Adds, updates or deletes) custom properties for the drawing
        /// </summary>
        /// <param name="dguid">Drawing guid</param>
        /// <param name="props">Collection of properties to update</param>
        /// <returns>True if operation is successful</returns>
        public bool SetDrawingCustomProperties(string dguid, List<DrawingCustomProperty> props)
        {
            // Returns false only for a null list. There is no try block, so database exceptions
            // reach the caller.
            if (props == null)
                return false;

            PnPDatabase db = DataLinksManager.GetPnPDatabase();
            PnPTable custTable = db.Tables[DWGCUSTOMTABLENAME];

            // Existing rows are keyed by name without regard to case, so "Rev" and "REV" refer to
            // the same property.
            Dictionary<string, PnPRow> oldRows = new Dictionary<string, PnPRow>(StringComparer.OrdinalIgnoreCase);
            PnPRow[] dwgProps = SelectCustomPropertiesRows(dguid);

            PnPRowIdArray lstDone = new PnPRowIdArray();
            foreach (PnPRow row in dwgProps)
            {
                oldRows[(string)row["Name"]] = row;
                // Every existing row id is tracked up front so that updates and deletions are both
                // accepted by the single AcceptChanges call.
                lstDone.AddLast(row.RowId);
            }

            foreach (DrawingCustomProperty prop in props)
            {
                PnPRow row = null;
                // A match updates that row in place and removes its name from oldRows, marking it
                // as kept. If props holds the same name twice, the second one finds no entry and
                // becomes a new row.
                if (oldRows.TryGetValue(prop.Name, out row))
                {
                    row.BeginEdit();
                    DrawingCustomPropertyToRow(prop, row);
                    row.EndEdit();
                    oldRows.Remove(prop.Name);
                }
                else
                {
                    // Names not found in the database get a new row tied to the drawing guid. Its
                    // id is tracked after the row is added to the table.
                    row = custTable.NewRow();
                    row["PnPDrawingGuid"] = dguid;
                    DrawingCustomPropertyToRow(prop, row);
                    custTable.Rows.Add(row);
                    lstDone.AddLast(row.RowId);
                }
            }

            // Rows whose names did not appear in props are deleted. This makes props the complete
            // set of properties for the drawing.
            foreach (KeyValuePair<string, PnPRow> prop in oldRows)
            {
                prop.Value.Delete();
            }
            db.AcceptChanges(lstDone);
            return true;
        }

        internal DrawingCustomProperty RowToCustomProperty(PnPRow row)
        {
            DrawingCustomProperty oCustomProperty = new DrawingCustomProperty();

            // The row id becomes the property's Id. Each column is then read in its own try, so a
            // missing column or a DBNull value that cannot be cast to string leaves only that
            // field at its default.
            oCustomProperty.Id = row.RowId;
            try
            {
                oCustomProperty.Name = (string)row["Name"];
            }
            catch { }

            try
            {
                oCustomProperty.Description = (string)row["Description"];
            }
            catch { }

            try
            {
                oCustomProperty.Value = (string)row[DWGCUSTPROPVALUECOLUMN];
            }
            catch { }

            return oCustomProperty;
        }

        internal void DrawingCustomPropertyToRow(DrawingCustomProperty prop, PnPRow row)
        {
            // The row id is written back to the property first, so callers see the row's id even
            // when a column write below fails.
            prop.Id = row.RowId;

            try
            {
                row["Name"] = prop.Name;
            }
            catch { }
            try
            {
                row["Description"] = prop.Description;
            }
            catch { }
            try
            {
                row[DWGCUSTPROPVALUECOLUMN] = prop.Value;
            }
            catch { }
        }

        internal PnPRow[] SelectCustomPropertiesRows(string dwgguid)
        {
            PnPDatabase db = DataLinksManager.GetPnPDatabase();
            PnPTable t = db.Tables[DWGCUSTOMTABLENAME];
            // The filter reads "PnPDrawingGuid=" followed by the guid after
            // PnPDatabase.ToSQLLiteral, rather than the raw guid text.
            return t.Select(string.Format("{0}={1}","PnPDrawingGuid", PnPDatabase.ToSQLLiteral(dwgguid)));
        }
        #endregion


        #region Drawing work history methods
        /// <summary>
        /// Creates work history table, in the event
		/// table isn't already created
		/// Returns true if the current call has created the table and false otherwise
        /// </summary>
        /// <returns></returns>
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
        public bool CreateWorkHistoryTable()
        {
            // Creates the work history table from PnPBase with seven string columns of length 255;
            // dates are stored as strings too. Unlike the custom properties table, no index is
            // created. Returns true only when this call created the table.
            PnPDatabase db = DataLinksManager.GetPnPDatabase();
            PnPTable baseTable = db.Tables[PnPDatabase.PnPBase];
            if (!db.Tables.Contains(WORKHISTORYTABLE))
            {
                PnPTable tbl = new PnPTable(WORKHISTORYTABLE, baseTable, false);

                PnPColumn colDwgGuid = new PnPColumn(WH_COL_DWGGUID, typeof(string), 255);
                tbl.Columns.Add(colDwgGuid);

                PnPColumn colHistoryGuid = new PnPColumn(WH_COL_HISTORY_GUID, typeof(string), 255);
                tbl.Columns.Add(colHistoryGuid);

                PnPColumn colAuthor = new PnPColumn(WH_COL_AUTHOR, typeof(string), 255);
                tbl.Columns.Add(colAuthor);

                PnPColumn colStart = new PnPColumn(WH_COL_STARTDATE, typeof(string), 255);
                tbl.Columns.Add(colStart);

                PnPColumn colEnd = new PnPColumn(WH_COL_ENDDATE, typeof(string), 255);
                tbl.Columns.Add(colEnd);

                PnPColumn colStatus = new PnPColumn(WH_COL_STATUS, typeof(string), 255);
                tbl.Columns.Add(colStatus);

                PnPColumn colNotes = new PnPColumn(WH_COL_NOTES, typeof(string), 255);
                tbl.Columns.Add(colNotes);

                db.Tables.Add(tbl);
                return true;
            }
            return false;
        }
        public bool IsDrawingHistoryStatusInUse(string status)
        {
            // The XML state is refreshed before querying so that the usage check sees current
            // drawing history entries.
            assertLatestXmlState();
            // XPath has no escape for quotes, so a status containing an apostrophe is wrapped in
            // double quotes: "Won't" gives "Won't" in double quotes, and "Draft" gives 'Draft'. A
            // null status gives '', which matches an empty status attribute.
            string statusLiteral = (status != null && status.Contains("'")) ? "\"" + status + "\"" : "'" + status + "'";
            // The query is relative to the root element and looks at DrawingHistory elements under
            // each File of PnPDrawingFiles.
            XmlNodeList lstUsage = DocumentElement.SelectNodes("PnPDrawingFiles/File/DrawingHistory[@status=" + statusLiteral + "]");
            if (lstUsage.Count > 0)
                return true;
            return false;
        }
        public List<DrawingHistoryEntry> GetDrawingHistoryEntries(string dwgguid)
        {
            // An empty guid returns null, while a valid guid with no history returns an empty
            // list, so callers must check for both.
            if (string.IsNullOrEmpty(dwgguid))
                return null;

            List<DrawingHistoryEntry> lstHist = new List<DrawingHistoryEntry>();

            this.CheckInitialized();
            PnPDatabase db = m_dataLinkManager.GetPnPDatabase();
            try
            {
                // The table is checked before the select. Any exception is swallowed, and the
                // entries collected so far are returned.
                this.CheckProjectTable(db, WORKHISTORYTABLE);
                PnPRow[] rows = db.Tables[WORKHISTORYTABLE].Select(string.Format("{0}={1}", WH_COL_DWGGUID, 
                                                                                            PnPDatabase.ToSQLLiteral(dwgguid)));
                if (rows == null)
                    return lstHist;
                foreach (PnPRow row in rows)
                {
                    lstHist.Add(MakeDrawingHistoryEntry(row));
                }
            }
            catch
            {}
            return lstHist;
        }
        #endregion
    }
	#endregion
}
