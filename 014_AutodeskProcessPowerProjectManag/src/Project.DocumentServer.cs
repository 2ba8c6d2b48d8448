/*
 * Compares and merges data views between a temporary project and this one, checks the base-table
 * chains of modified tables, packs and unpacks PnP database data in .dcfx packages, and moves
 * project files to and from a document server. CompareDataViews fills diffs.DataViewConflicts with
 * a tree of ObjectConflict entries. MergeDataViews applies only the selected, unfixed entries,
 * marks them Fixed and saves the views once if anything changed. CreateDcfx writes a data part
 * plus a package relationship, and both Dcfx readers find that part through the same relationship
 * ID and type. The document-server methods check each project section with ContainsReferenceTo,
 * then upload, download, or sort files into a ChangedFiles set as new, missing or updated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using Autodesk.ProcessPower.DataLinks;


namespace Autodesk.ProcessPower.ProjectManager
{
	public abstract partial class Project : System.Xml.XmlDocument
	{
		#region Comparing of DataViews

		/// <summary>
		/// Treats tempPrj as the source and this project as the target, and matches views by Id,
		/// ignoring case. Each view that differs adds one DataView conflict to diffs. Its
		/// ChildConflicts dictionary holds property conflicts under the keys "Name" and "Scope",
		/// and level conflicts under their 1-based position as a string. The two kinds of key never
		/// collide.
		/// </summary>
		public virtual void CompareDataViews(Project tempPrj, ProjectDiffs diffs)
		{
            List<ProjectDataView> tViews = tempPrj.Views;
            List<ProjectDataView> prjViews = Views;

            foreach (ProjectDataView sourceView in tViews)
            {
                // Views are matched by Id, not by name, so a renamed view still pairs up and shows
                // a "Name" child conflict instead of an add and a remove.
                ProjectDataView targetView = prjViews.FirstOrDefault(
                    delegate(ProjectDataView x) { return String.Compare(x.Id, sourceView.Id, true) == 0; }
                );

                Dictionary<string, Conflict> levelConflicts = new Dictionary<string, Conflict>();

                // A view missing from the target becomes a single Add conflict. Every source level
                // becomes an Add child numbered from "1", so MergeDataViews can rebuild the view
                // level by level.
                if (targetView == null)
                {
                    int i = 0;
                    foreach (ProjectDataViewLevel level in sourceView.Levels)
                    {
                        // Pre-increment makes the first level "1", which matches the keys used by
                        // the positional comparison below.
                        int n = ++i;
                        string num = n.ToString();
                        levelConflicts[num] = new ObjectConflict()
                        {
                            Name = num,
                            SourceObject = level,
                            Type = ConflictType.Add,
                            Category = ConflictCategory.DataViewLevel
                        };
                    }
                    diffs.DataViewConflicts.Add(new ObjectConflict()
                    {
                        Name = sourceView.Name,
                        SourceObject = sourceView,
                        Type = ConflictType.Add,
                        ChildConflicts = levelConflicts,
                        Category = ConflictCategory.DataView
                    });
                    continue;
                }

                // Name and Scope differences go into the same dictionary as the level conflicts.
                // MergeDataViews tells them apart by these literal keys.
                if (String.Compare(sourceView.Name, targetView.Name, true) != 0)
                {
                    string key = "Name";
                    levelConflicts[key] = new ObjectConflict()
                    {
                        Name = LocalResources.IDS_PROJECT_COMPARE_DATAVIEW_NAME,
                        SourceObject = sourceView.Name,
                        TargetObject = targetView.Name,
                        Type = ConflictType.Modify,
                        Category = ConflictCategory.DataViewProperty
                    };
                }
                if (sourceView.Scope != targetView.Scope)
                {
                    string key = "Scope";
                    levelConflicts[key] = new ObjectConflict()
                    {
                        Name = LocalResources.IDS_PROJECT_COMPARE_DATAVIEW_SCOPE,
                        SourceObject = sourceView.Scope,
                        TargetObject = targetView.Scope,
                        Type = ConflictType.Modify,
                        Category = ConflictCategory.DataViewProperty
                    };
                }
                // Levels are compared by position. With 3 source levels and 1 target level, key
                // "1" gets a Modify conflict only if Object or Property differs (ignoring case),
                // and keys "2" and "3" become Add conflicts. Matching levels produce no entry.
                int srcCount = sourceView.Levels.Count;
                int tgtCount = targetView.Levels.Count;
                for (int i = 0; i < srcCount; i++)
                {
                    string index = (i + 1).ToString();
                    ProjectDataViewLevel sourceLevel = sourceView.Levels[i];
                    if (i >= tgtCount)
                    {
                        levelConflicts[index] = new ObjectConflict()
                        {
                            Name = index,
                            SourceObject = sourceLevel,
                            Type = ConflictType.Add,
                            Category = ConflictCategory.DataViewLevel
                        };
                        continue;
                    }
                    ProjectDataViewLevel targetLevel = targetView.Levels[i];
                    if (String.Compare(sourceLevel.Object, targetLevel.Object, true) != 0 || String.Compare(sourceLevel.Property, targetLevel.Property, true) != 0)
                    {
                        levelConflicts[index] = new ObjectConflict()
                        {
                            Name = index,
                            SourceObject = sourceLevel,
                            TargetObject = targetLevel,
                            Type = ConflictType.Modify,
                            Category = ConflictCategory.DataViewLevel
                        };
                    }
                } // for (int i = 0; i < srcCount; i++)
                // Target levels beyond the source count are reported as removals. With 2 source
                // levels and 4 target levels, keys "3" and "4" become Remove conflicts that carry
                // only TargetObject.
                if (tgtCount > srcCount)
                {
                    for (int i = srcCount; i < tgtCount; i++)
                    {
                        string index = (i + 1).ToString();
                        ProjectDataViewLevel targetLevel = targetView.Levels[i];
                        levelConflicts[index] = new ObjectConflict()
                        {
                            Name = index,
                            TargetObject = targetLevel,
                            Type = ConflictType.Remove,
                            Category = ConflictCategory.DataViewLevel
                        };
                    }
                }
                // A matched view with no differing property or level adds nothing to diffs.
                if (levelConflicts.Count > 0)
                {
                    diffs.DataViewConflicts.Add(new ObjectConflict()
                    {
                        Name = sourceView.Name,
                        SourceObject = sourceView,
                        TargetObject = targetView,
                        Type = ConflictType.Modify,
                        ChildConflicts = levelConflicts,
                        Category = ConflictCategory.DataView
                    });
                }
            } // foreach (ProjectDataView 

            // When IgnoreDeleted is set, views that exist only in this project are not reported,
            // so a merge never deletes them.
            if (diffs.IgnoreDeleted)
            {
                return;
            }
            // Second pass: any target view whose Id is absent from the temporary project becomes a
            // view-level Remove conflict with no children.
            foreach (ProjectDataView targetView in prjViews)
            {
                ProjectDataView sourceView = tViews.FirstOrDefault(
                    delegate (ProjectDataView x) { return String.Compare(x.Id, targetView.Id, true) == 0; }
                );
                if (sourceView != null) continue;

                diffs.DataViewConflicts.Add(new ObjectConflict()
                {
                    Name = targetView.Name,
                    TargetObject = targetView,
                    Type = ConflictType.Remove,
                    Category = ConflictCategory.DataView
                });
            }
        }

		#endregion

		#region Merging of data views

		/// <summary>
		/// Merge conflicting data views between temp project and current project.
		/// </summary>
		/// <param name="tempPrj">Temp project.</param>
		/// <param name="diffs">Diffs info.</param>
		public virtual void MergeDataViews(Project tempPrj, ProjectDiffs diffs)
		{
			// Nothing is done, and nothing is logged, unless at least one data view conflict is
			// selected.
			if (!SomethingSelected(diffs.DataViewConflicts))
			{
				return;
			}

			diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_CATEGORY_DATAVIEWS, 2);

            var tViews = tempPrj.Views;
            var prjViews = Views;
            // Set by every branch that changes the view list, a view property or a level, so
            // SaveDataViews runs at most once, after all conflicts are applied.
            bool xmlChanged = false;

			foreach (Conflict conflict in diffs.DataViewConflicts)
			{
				// Conflicts that are already fixed are skipped, so calling merge again only
				// applies what is still outstanding.
				if (conflict.Fixed
					|| !conflict.Selected)
					continue;

				ObjectConflict oc = conflict as ObjectConflict;
				if (oc == null)
					continue;

				ProjectDataView source = oc.SourceObject as ProjectDataView;
				ProjectDataView target = oc.TargetObject as ProjectDataView;

				diffs.WriteToLog(conflict, 3);
				// Inside this switch, continue moves on to the next conflict in the foreach. A
				// skipped conflict stays unfixed.
				switch (conflict.Type)
				{
					case ConflictType.Add:
						{
							if (source == null)
								continue;

							// we merge whole view if it does not exist in current project
							target = new ProjectDataView(source.Id,source.Name,source.Scope);
							prjViews.Add(target);
							xmlChanged = true;

							// The parent conflict is marked Fixed only if every child was either
							// already fixed or applied now. One unselected, non-level or failing
							// child leaves the parent open, even though the view itself has
							// already been added.
							bool childrenMerged = true;
							foreach (KeyValuePair<string, Conflict> childConflictPair in conflict.ChildConflicts)
							{
								try
								{
									ObjectConflict childConflict = childConflictPair.Value as ObjectConflict;
									if (childConflict == null)
										continue;
									if (childConflict.Fixed)
										continue;

									if (!childConflict.Selected)
									{
										childrenMerged = false;
										continue;
									}

									using (diffs.NewLogger(childConflict, 4))
									{
										ProjectDataViewLevel sourceObj = childConflict.SourceObject as ProjectDataViewLevel;

										if (sourceObj == null)
										{
											childrenMerged = false;
											continue;
										}

										// Levels are appended in the order the ChildConflicts
										// dictionary enumerates them. The source level object held
										// by the child conflict is added directly.
										target.Levels.Add(sourceObj);
										childConflict.Fixed = true;
									}
								}
								catch
								{
									childrenMerged = false;
								}
							} // foreach

							if (childrenMerged)
							{
								conflict.Fixed = true;
							}
							break;
						}
					// Modify needs both views. The "Name" and "Scope" keys copy that property from
					// the source view. All other keys are level conflicts, handled according to
					// their own Type.
					case ConflictType.Modify:
						{
							if (source == null || target == null)
								continue;

							bool childrenMerged = true;
							foreach (KeyValuePair<string, Conflict> childConflictPair in conflict.ChildConflicts)
							{
								ObjectConflict childConflict = childConflictPair.Value as ObjectConflict;
								if (childConflict == null || childConflict.Fixed)
								{
									continue;
								}

								if (!childConflict.Selected)
								{
									childrenMerged = false;
									continue;
								}

								if (childConflictPair.Key == "Name")
								{
									xmlChanged = true;
									using (diffs.NewLogger(childConflict, 4))
									{
										target.Name = source.Name;
										childConflict.Fixed = true;
									}
									continue;
								}
								if (childConflictPair.Key == "Scope")
								{
									xmlChanged = true;
									using (diffs.NewLogger(childConflict, 4))
									{
										target.Scope = source.Scope;
										childConflict.Fixed = true;
									}
									continue;
								}

								ProjectDataViewLevel sourceLevel = childConflict.SourceObject as ProjectDataViewLevel;
								ProjectDataViewLevel targetLevel = childConflict.TargetObject as ProjectDataViewLevel;
								using (diffs.NewLogger(childConflict, 4))
								{
									switch (childConflict.Type)
									{
										// A level that exists only in the source is appended to
										// the end of the target view's level list, not inserted at
										// its numbered position.
										case ConflictType.Add:
											{
												if (sourceLevel != null)
												{
													xmlChanged = true;
													target.Levels.Add(sourceLevel);
													childConflict.Fixed = true;
													continue;
												}

												childrenMerged = false;
												continue;
											}
										// Object and Property are copied into the existing target
										// level in place, so its position in the list stays the
										// same.
										case ConflictType.Modify:
											{
												if (sourceLevel != null && targetLevel != null)
												{
													xmlChanged = true;
													targetLevel.Object = sourceLevel.Object;
													targetLevel.Property = sourceLevel.Property;
													childConflict.Fixed = true;
													continue;
												}

												childrenMerged = false;
												continue;
											}
										// Removal uses the level object held by the conflict, not
										// its index, so earlier removals in this loop do not
										// change which level is removed.
										case ConflictType.Remove:
											{
												if (targetLevel != null)
												{
													xmlChanged = true;
													target.Levels.Remove(targetLevel);
													childConflict.Fixed = true;
													continue;
												}
												childrenMerged = false;
												continue;
											}
									}
								}
							} // foreach child conflict

							if (childrenMerged)
							{
								conflict.Fixed = true;
							}
							break;
						}
					// Removing a whole view requires the target object. Without one, the conflict
					// stays unfixed.
					case ConflictType.Remove:
						if (target != null)
						{
							xmlChanged = true;
							prjViews.Remove(target);
							conflict.Fixed = true;
						}
						break;
				}
			}

			// Views are written back once, and diffs.XmlChanged tells the caller that the project
			// XML was modified.
			if (xmlChanged)
			{
				SaveDataViews();
				diffs.XmlChanged = true;
			}
		}
		#endregion
		#region Compare and Merge of TablePage/Table

        #region Merging of TablePage/Table
		/// <summary>
		/// For each Modify table conflict that has no error yet and whose table exists in both
		/// databases, walks the BaseTable chains of the source and target tables side by side. It
		/// records an error at the first level where the base table names differ, ignoring case.
		/// </summary>
		public virtual void VerifyTablesParents(Project tempPrj, ProjectDiffs diffs)
		{
			PnPDatabase sourceDb = tempPrj.DataLinksManager.GetPnPDatabase();
			PnPDatabase targetDb = this.DataLinksManager.GetPnPDatabase();

			foreach (Conflict conflict in diffs.TableConflicts.Values)
			{
				TableConflict tableConflict = conflict as TableConflict;
				if (tableConflict.Type == ConflictType.Modify
					&& tableConflict.Error == null
					&& targetDb.Tables.Contains(tableConflict.Name)
					&& sourceDb.Tables.Contains(tableConflict.Name))
				{
					// The walk ends when either chain runs out. For example, with source A→B→C and
					// target A→B→D, the names match at A (B and B) and differ at B (C and D), so
					// the conflict gets a base-tables error naming C and D.
					for (PnPTable targetTable = targetDb.Tables[tableConflict.Name], sourceTable = sourceDb.Tables[tableConflict.Name];
						sourceTable != null && targetTable != null;
						sourceTable = sourceTable.BaseTable, targetTable = targetTable.BaseTable)
					{
						if (String.Compare(sourceTable.BaseTableName, targetTable.BaseTableName, true) != 0)
						{
							tableConflict.HasErrors = true;
							tableConflict.Error = MakeBaseTablesError(diffs.PartName, tableConflict.Name, tempPrj.OwnerPlantProject,
								this.OwnerPlantProject, sourceTable.BaseTableName, targetTable.BaseTableName);
							break;
						}
					}
				}
			}
		}

        #endregion
        #endregion

		#region DCFX packaging

        /// <summary>
        /// Gets temp database from synchronization package(*.dcfx)
        /// </summary>
        /// <param name="dcfxPath">Pathname to dcfx file</param>
        /// <returns>Temporary database</returns>
        internal static PnPDatabase GetPnPDatabaseFromDcfx(String dcfxPath)
        {
            // Stays null when the package has no data-cache relationship of the expected type, so
            // callers must handle a null result.
            PnPDatabase tempDatabase = null;
            using (Package package = Package.Open(dcfxPath, FileMode.Open, FileAccess.Read))
            {
                PackagePart dataPart = null;

                // Finds the data part through the package-level relationship that CreateDcfx
                // writes, instead of a fixed part name.
                PackageRelationship dataRelationship = package.GetRelationship(DataCacheRelationshipID);
                if (dataRelationship != null
                    && String.Compare(dataRelationship.RelationshipType, DataCacheRelationshipType) == 0)
                {
                    // The relationship target is resolved against the package root "/" to build
                    // the absolute part URI that GetPart needs.
                    Uri sourceUri = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), dataRelationship.TargetUri);
                    dataPart = package.GetPart(sourceUri);
                    tempDatabase = PnPDatabase.Open(dcfxPath, dataPart.GetStream());
                }
            }
            return tempDatabase;
        }
        /// <summary>
        /// Uses the same relationship lookup as GetPnPDatabaseFromDcfx, but builds a
        /// DataLinksManager from the data part's stream. Returns null if the relationship is
        /// missing or has a different type.
        /// </summary>
        private DataLinksManager GetDataLinksManagerFromDcfx(string dcf)
        {
            DataLinksManager linksManager = null;

            using (Package package = Package.Open(dcf, FileMode.Open, FileAccess.Read))
            {
                PackagePart dataPart = null;

                PackageRelationship dataRelationship = package.GetRelationship(DataCacheRelationshipID);
                if (dataRelationship != null
                    && String.Compare(dataRelationship.RelationshipType, DataCacheRelationshipType) == 0)
                {
                    Uri sourceUri = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), dataRelationship.TargetUri);
                    dataPart = package.GetPart(sourceUri);

                    linksManager = DataLinksManager.GetManager(dcf, dataPart.GetStream());
                }
            }
            return linksManager;
        }
        /// <summary>
        /// Creates synchronization package(*.dcfx)
        /// </summary>
        /// <param name="dcf">pathname to package</param>
        /// <param name="db">data to sync</param>
        /// <param name="bMetadataOnly">true - syncs only project tablepague, pick list and enumerated graphic data</param>
        internal static void CreateDcfx(String dcf, PnPDatabase db, bool bMetadataOnly)
        {
            // Tables that are written when bMetadataOnly is true. Tables that do not exist in db
            // are skipped by AppendTableRowIds.
            string[] tabNames = {
				PROJECTTABLE,
				PROJECTCATEGORIESTABLE,
				DRAWINGCATEGORIESTABLE,
				PICKLISTTABLE,
				PICKLISTVALUESTABLE,
				TAGREGISTRIES,
				TAGENLISTEDCOLUMNS};

            PnPRowIdArray rids = new PnPRowIdArray();
            // For a full sync, the row ids are taken from the PnPDatabase.PnPBase table alone. For
            // metadata only, the rows of each listed table are appended in the order shown.
            if (!bMetadataOnly)
            {
                AppendTableRowIds(PnPDatabase.PnPBase, db, rids);
            }
            else
            {
                foreach (string tabname in tabNames)
                {
                    AppendTableRowIds(tabname, db, rids);
                }
            }

            Uri dataUri = PackUriHelper.CreatePartUri(new Uri(@"content\data.xml", UriKind.Relative));

            // FileMode.Create replaces any existing file at dcf.
            using (Package package = Package.Open(dcf, FileMode.Create))
            {
                PackagePart dataPart = package.CreatePart(dataUri, "text/xml");
                using (MemoryStream ms = new MemoryStream())
                {
                    // The selected rows are written to memory first. Position is then reset to 0,
                    // because CopyStream reads from the current position and would otherwise copy
                    // nothing.
                    db.WriteXml(rids, ms);
                    ms.Position = 0;
                    CopyStream(ms, dataPart.GetStream());
                }

                package.CreateRelationship(dataPart.Uri, TargetMode.Internal, DataCacheRelationshipType, DataCacheRelationshipID);
            }
        }
        /// <summary>
        /// Adds the RowId of every row returned by tab.Select() to rids. A table name that is not
        /// in db leaves rids unchanged.
        /// </summary>
        private static void AppendTableRowIds(string tabname, PnPDatabase db, PnPRowIdArray rids)
        {
            if (!db.Tables.Contains(tabname))
                return;

            PnPTable tab = db.Tables[tabname];
            foreach (PnPRow row in tab.Select())
            {
                rids.AddLast(row.RowId);
            }
        }
        /// <summary>
        /// Copies in chunks of 4096 bytes until Read returns 0. Only bytesRead bytes are written
        /// each time, so a 5000-byte source becomes writes of 4096 and 904 bytes.
        /// </summary>
        private static void CopyStream(Stream source, Stream target)
        {
            const int bufSize = 0x1000;
            byte[] buf = new byte[bufSize];
            int bytesRead = 0;
            while ((bytesRead = source.Read(buf, 0, bufSize)) > 0)
                target.Write(buf, 0, bytesRead);
        }

        #endregion

		

		#region Synchronization with Document Server

        /// <summary>
        /// Names of tables that are synchronous in all engineering projects (each discipline project has its own list).
        /// </summary>
        public virtual String[] TablesForSyncFile
        {
            // Returns the shared static array, so a caller that changes its elements changes it
            // for every Project instance. Subclasses can override this to supply their own list.
            get { return Project.s_Synctabs; }
        }


        /// <summary>
        /// Names of tables that contain metadata
        /// </summary>
        public virtual String[] MetadataTables
        {
            get { return Project.s_MetadataTables; }
        }

		/// <summary>
		/// In this class, only the "ProjectDirectories/ProjectDwgDirectory" section (ignoring case)
		/// returns true, so every other section-guarded branch in this file runs only in subclasses
		/// that override this method.
		/// </summary>
		protected virtual bool ContainsReferenceTo(String section)
		{
			if (String.Compare(section, "ProjectDirectories/ProjectDwgDirectory", StringComparison.OrdinalIgnoreCase) == 0)
				return true;

			return false;
		}
		/// <summary>
		/// Publishes this project's content to the document server. It adds the DWG folder and the
		/// project item tree, report files, import/export settings, cache and palette files, and
		/// the DWT template, each only when its section applies. The project XML file is always
		/// added last.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		public virtual void EnableDocumentManagement(DocumentServer srv, DocFolder prjfolder)
		{
			if (ContainsReferenceTo("ProjectDirectories/ProjectDwgDirectory"))
			{
				string dwgdir = getProjectDirectoryRelative("ProjectDirectories/ProjectDwgDirectory");
				if (!String.IsNullOrEmpty(dwgdir))
				{
					CreateFolderCheck(srv, prjfolder, dwgdir);
					// Passing null starts AddDocumentsFolder at the root ProjectItems list, after
					// the DWG folder is known to exist on the server.
					AddDocumentsFolder(srv, null);
				}
			}

			if (ContainsReferenceTo("ProjectDirectories/ReportQueriesDirectory"))
			{
				string reportsdir = getProjectDirectoryRelative("ProjectDirectories/ReportQueriesDirectory");
				if (!String.IsNullOrEmpty(reportsdir))
				{
					DocFolder reportsFolder = CreateFolderCheck(srv, prjfolder, reportsdir);
					// If CreateFolderCheck returns null, a recursive search under the project
					// folder is tried before the report upload is given up.
					if (reportsFolder == null)
					{
						DocFolder[] folders = srv.FindFolders(prjfolder, reportsdir, true);
						if (folders != null && folders.Length > 0)
							reportsFolder = folders[0];
					}

					if (reportsFolder != null)
					{
						foreach (string reportName in GetReportNames())
						{
							string reportFilePath = GetReportResolvedPathName(reportName);
							// Reports whose resolved file does not exist locally are skipped
							// without error.
							if (!File.Exists(reportFilePath))
							{
								reportFilePath = null;
								continue;
							}

							try
							{
								string reportFileName = System.IO.Path.GetFileName(reportFilePath);
								srv.AddFile(reportsFolder, reportFileName, reportFilePath, String.Empty);
							}
							catch (DocumentServiceException de)
							{
								// A report already on the server is not an error, so running this
								// again does not fail. Every other server error still propagates.
								if (de.Error != ErrorCode.FileAlreadyExists)
									throw;
							}
						}
					}
				}
			}

			if (ContainsReferenceTo("ProjectDirectories/ImportExportSettingsDirectory"))
			{
				this.UploadProjectDirectory(srv, prjfolder, "ProjectDirectories/ImportExportSettingsDirectory", "*.*");
			}

			if (ContainsReferenceTo("ProjectFiles/SymbolAndStyleCacheFile"))
			{
				this.UploadProjectFile(srv, prjfolder, "ProjectFiles/SymbolAndStyleCacheFile");
			}

			if (ContainsReferenceTo("ProjectFiles/SubstitutionPalettesFile"))
			{
				this.UploadProjectFile(srv, prjfolder, "ProjectFiles/SubstitutionPalettesFile");
			}

			string section = "ProjectFiles/ProjectDwtTemplateFile";
			// The template is uploaded only when NeedUploadTemplateFile accepts it, meaning it
			// lies inside the project folder and is not already tracked by the "Misc" part.
			if (NeedUploadTemplateFile(section))
			{
				this.UploadProjectFile(srv, prjfolder, section);
			}

			string projectXmlFilename = System.IO.Path.GetFileName(this.ProjectXmlFile);
			srv.AddFile(prjfolder, projectXmlFilename, this.ProjectXmlFile, String.Empty);
		}
		/// <summary>
		/// Returns the local paths that EnableDocumentManagement-style uploads would cover,
		/// following the same section checks but without contacting the server. For a
		/// PnPProjectSpecItem, the list also gets the same path with a .pspc extension. For
		/// example, "C:\P\Spec\A.xyz" also yields "C:\P\Spec\A.pspc".
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		public virtual List<string> CollectProjectFilesForDocUpload()
		{
			List<string> filenames = new List<string>();
			foreach (PnPProjectFile projectfile in ProjectFiles)
			{
				string localFile = this.GetLocalResolvedFilePath(projectfile);
				filenames.Add(localFile);
				if (projectfile is PnPProjectSpecItem)
				{
					filenames.Add(System.IO.Path.ChangeExtension(localFile, ".pspc"));
				}
			}

			if (ContainsReferenceTo("ProjectDirectories/ReportQueriesDirectory"))
			{
				foreach (string reportName in GetReportNames())
				{
					filenames.Add(GetReportResolvedPathName(reportName));
				}
			}

			if (ContainsReferenceTo("ProjectDirectories/ImportExportSettingsDirectory"))
			{
				filenames.AddRange(this.CollectProjectDirectoryFileNames("ProjectDirectories/ImportExportSettingsDirectory", "*.*"));
			}

			if (ContainsReferenceTo("ProjectFiles/SymbolAndStyleCacheFile"))
			{
				filenames.Add(this.CollectProjectFileName("ProjectFiles/SymbolAndStyleCacheFile"));
			}

			if (ContainsReferenceTo("ProjectFiles/SubstitutionPalettesFile"))
			{
				filenames.Add(this.CollectProjectFileName("ProjectFiles/SubstitutionPalettesFile"));
			}

			string section = "ProjectFiles/ProjectDwtTemplateFile";
			if (NeedUploadTemplateFile(section))
			{
				filenames.Add(this.CollectProjectFileName(section));
			}

			filenames.Add(this.ProjectXmlFile);
			return filenames;
		}
		/// <summary>
		/// Compares the server copies of settings files with the local ones and records each
		/// difference in changes. It does nothing if the owning plant project has no document
		/// service.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		public virtual void CollectChangedSettingFiles(ChangedFiles changes, CollectChangedSettingFilesSetting settings)
		{
			DocumentServer srv = OwnerPlantProject.DocumentService;
			if (srv == null)
				return;

			string projectXmlFilename = System.IO.Path.GetFileName(this.ProjectXmlFile);
			string projectFileName = System.IO.Path.GetFileName(this.ProjectXmlFile);
			DocFile projectFile = srv.GetDocFile(projectFileName);
			DocFolder prjfolder = srv.GetProjectFolder();

			// check for project xml file and add if different
			string localprojectfile = System.IO.Path.Combine(OwnerPlantProject.ProjectFolderPath, projectXmlFilename);
			// The project XML itself is reported as updated when the local copy differs from the
			// server copy.
			if (!srv.IsLocalFileTheSame(projectFile, localprojectfile))
			{
				changes.AddUpdatedFile(new ChangedFile(prjfolder, projectFile, String.Empty, projectFileName));
			}

			byte[] cont;
			// The server's copy of the project XML is parsed here. The report, import/export and
			// template checks below use the server's file lists, not the local project's.
			srv.DownloadDocFile(projectFile, out cont);
			XmlDocument doc = new XmlDocument();
			using (MemoryStream ms = new MemoryStream(cont))
				doc.Load(ms);

			if (ContainsReferenceTo("ProjectFiles/SymbolAndStyleCacheFile"))
			{
				this.CollectProjectFile("ProjectFiles/SymbolAndStyleCacheFile", changes);
			}

			string SubstitutionPalettesFileSection = "ProjectFiles/SubstitutionPalettesFile";
			if (ContainsReferenceTo(SubstitutionPalettesFileSection))
			{
				// When no palettes file is set, the default "SubstitutionPalettes.xml" in the
				// project folder is used if it exists locally. Otherwise it is looked up on the
				// server and, if found, recorded as missing locally, with the property set to the
				// local path it will be downloaded to.
				if (this.SubstitutionPalettesFile == null)
				{
					string localfile = System.IO.Path.Combine(OwnerPlantProject.ProjectFolderPath, "SubstitutionPalettes.xml");
					if (File.Exists(localfile))
					{
						this.SubstitutionPalettesFile = localfile;

						this.CollectProjectFile(SubstitutionPalettesFileSection, changes);
					}
					else
					{
						string filename = "SubstitutionPalettes.xml";
						// The name has no directory part, so reldirpath is an empty string here.
						string reldirpath = System.IO.Path.GetDirectoryName(filename);
						DocFile file = srv.GetDocFile(filename);
						if (file != null)
						{
							changes.AddNoLocalFile(new ChangedFile(prjfolder, file, reldirpath, filename));
							this.SubstitutionPalettesFile = localfile;
						}
					}
				}
				else
				{
					this.CollectProjectFile(SubstitutionPalettesFileSection, changes);
				}
			}

			CollectChangedReports(doc, changes);

			CollectChangedImportExportSettings(doc, changes);

			string projectDwtTemplateFileSection = "ProjectFiles/ProjectDwtTemplateFile";
			if (ContainsReferenceTo(projectDwtTemplateFileSection))
			{
				// SyncUp uses this project's own template setting. Otherwise the relativeFileName
				// attribute is read from the server's XML, because the file to fetch is the one
				// the server project names.
				if (settings == CollectChangedSettingFilesSetting.SyncUp)
				{
					// do not collect dwt template file if it is not local
					// or its directory is not sub directory of project directory
					if (NeedUploadTemplateFile(projectDwtTemplateFileSection))
					{
						this.CollectProjectFile(projectDwtTemplateFileSection, changes);
					}
				}
				else
				{					
					string projectDwtTemplateFileName = null; // only relative file name (could be empty) or NULL
					// Any failure while reading the server XML node leaves the name null, and the
					// template is then skipped.
					try
					{
						XmlDocument tempDoc = doc;
						XmlNode node = tempDoc.DocumentElement.SelectSingleNode(projectDwtTemplateFileSection);

						if (node != null)
						{
							XmlAttribute attr = node.Attributes.GetNamedItem("relativeFileName") as XmlAttribute;
							if (attr != null)
							{
								projectDwtTemplateFileName = attr.Value.Trim();
							}
						}
					}
					catch { }

					// do not collect dwt template file if it is not local
					// or its directory is not sub directory of project directory
					if (!String.IsNullOrEmpty(projectDwtTemplateFileName) && !projectDwtTemplateFileName.StartsWith(".."))
					{
						// find local file and verify that it does really exist
						CollectProjectFileByRelativeName(projectDwtTemplateFileName, changes);
					}
				}
			}
		}


		// determines if project dwt template file should be sent to document server.
		protected bool NeedUploadTemplateFile(string section)
		{
			// Returns true only when the section is referenced, its relative file name is not
			// empty, the name does not start with "..", and the "Misc" project part does not
			// already track a file at that path.
			if (!ContainsReferenceTo(section))
				return false;
			// do not collect dwt template file if it is not local
			// or its directory is not sub directory of project directory
			string projectDwtTemplateFileName = getProjectFileRelative(section);
			if (String.IsNullOrEmpty(projectDwtTemplateFileName) || projectDwtTemplateFileName.StartsWith(".."))
			{
				return false;
			}
			// A template that the Misc part already lists as a project file is excluded here, so
			// it is not collected a second time.
			Project miscPrj = OwnerPlantProject.ProjectParts["Misc"];
			if (miscPrj != null)
			{
				PnPProjectFile prjFile = miscPrj.FindProjectFileByPath(projectDwtTemplateFileName);
				if (prjFile != null)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Lists the server's report files (from doc) and the local ones (from this project). It
		/// looks up a server DocFile for each server name under the report directory, skipping
		/// names the server cannot find, and hands both lists to
		/// OwnerPlantProject.CollectChangedFiles for the comparison.
		/// </summary>
		protected void CollectChangedReports(XmlDocument doc, ChangedFiles changes)
		{
			if (!ContainsReportSection())
				return;

			DocumentServer srv = OwnerPlantProject.DocumentService;
			string reportDir = getProjectDirectoryRelative("ProjectDirectories/ReportQueriesDirectory");
			if (String.IsNullOrEmpty(reportDir))
				return;

			System.Collections.Specialized.StringCollection lR = GetReportFileNames(this);
			System.Collections.Specialized.StringCollection R = GetReportFileNames(doc);

			DocFolder folder = srv.GetDocFolder(reportDir);

			List<DocFile> files = new List<DocFile>();
			foreach (string fname in R)
			{
				DocFile dfile = srv.GetDocFile(System.IO.Path.Combine(reportDir, fname));
				if (dfile != null)
					files.Add(dfile);
			}

			OwnerPlantProject.CollectChangedFiles(folder, files.ToArray(), reportDir, lR, changes);
		}

		/// <summary>
		/// Same flow as CollectChangedReports, applied to the import/export settings file lists.
		/// </summary>
		protected void CollectChangedImportExportSettings(XmlDocument doc, ChangedFiles changes)
		{
			if (!ContainsImportExportSection())
				return;

			DocumentServer srv = OwnerPlantProject.DocumentService;
			string reportDir = getProjectDirectoryRelative("ProjectDirectories/ImportExportSettingsDirectory ");
			if (String.IsNullOrEmpty(reportDir))
				return;

			System.Collections.Specialized.StringCollection lR = GetImexSettingsFileNames(this);
			System.Collections.Specialized.StringCollection R = GetImexSettingsFileNames(doc);

			DocFolder folder = srv.GetDocFolder(reportDir);

			List<DocFile> files = new List<DocFile>();
			foreach (string fname in R)
			{
				DocFile dfile = srv.GetDocFile(System.IO.Path.Combine(reportDir, fname));
				if (dfile != null)
					files.Add(dfile);
			}

			OwnerPlantProject.CollectChangedFiles(folder, files.ToArray(), reportDir, lR, changes);
		}

		/// <summary>
		/// Resolves the section to a path relative to the project folder, then classifies that file
		/// on the server and locally.
		/// </summary>
		protected void CollectProjectFile(string section, ChangedFiles changes)
		{
			string filename = getProjectFileRelative(section);
			CollectProjectFileByRelativeName(filename, changes);
		}

		/// <summary>
		/// Sorts one file into changes. If only the local file exists, it goes under
		/// AddNoServerFile, with a null DocFile. If only the server file exists, it goes under
		/// AddNoLocalFile. If both exist and differ, it goes under AddUpdatedFile. If neither
		/// exists, or both match, nothing is recorded. A null path returns at once.
		/// </summary>
		protected void CollectProjectFileByRelativeName(string relpath, ChangedFiles changes)
		{
			if (relpath == null)
			{
				return;
			}

			DocumentServer srv = OwnerPlantProject.DocumentService;

			string localfile = System.IO.Path.Combine(OwnerPlantProject.ProjectFolderPath, relpath);
			string reldirpath = System.IO.Path.GetDirectoryName(relpath);

			DocFile file = srv.GetDocFile(relpath);
			// A path with no directory part, such as "a.xml", uses the project folder.
			// "Reports\a.xml" uses the server folder "Reports".
			DocFolder folder = (String.IsNullOrEmpty(reldirpath)) ? srv.GetProjectFolder() : srv.GetDocFolder(reldirpath);

			if (file == null)
			{
				if (File.Exists(localfile))
				{
					changes.AddNoServerFile(new ChangedFile(folder, file, reldirpath, relpath));
				}
			}
			else
			{
				if (!File.Exists(localfile))
				{
					changes.AddNoLocalFile(new ChangedFile(folder, file, reldirpath, relpath));
				}
				else
				{
					if (!srv.IsLocalFileTheSame(file, localfile))
					{
						changes.AddUpdatedFile(new ChangedFile(folder, file, reldirpath, relpath));
					}
				}
			}
		}

		#region Document Server integration code

		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		public virtual void DownloadAssociatedFilesFromDocumentServer(DocumentServer srv)
		{

		}

		/// <summary>
		/// Rebuilds the local folder layout and, when bDownloadFiles is true, fetches the latest
		/// versions of the project items. Report files are always fetched, as are the import/export
		/// directory and the cache and palette files, each when its section applies.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		public virtual void DownloadFromDocumentServer(DocumentServer srv, bool bDownloadFiles)
		{
			DocFolder srv_dir = srv.GetProjectFolder();
			string localpath = OwnerPlantProject.ProjectFolderPath;

			// The DWG directory is created before the project items are downloaded into it.
			this.CreateLocalDir("ProjectDirectories/ProjectDwgDirectory");
			DownloadProjectItems(srv, this.ProjectItems, localpath, bDownloadFiles);

			if (this.ContainsReferenceTo("ProjectDirectories/ReportQueriesDirectory"))
			{
				CreateLocalDir("ProjectDirectories/ReportQueriesDirectory");

				foreach (string reportName in GetReportNames())
				{
					string serverpath = GetReportRelativePathName(reportName);
					string dir = Path.GetDirectoryName(serverpath);

					// The local folder for a report is created even when the server has no file or
					// version for it.
					CreateLocalFolder(localpath, dir);
					// File
					DocFile file = srv.GetDocFile(serverpath);
					if (file != null)
					{
						DocVersion ver = srv.GetLatestDocumentVersion(file);
						if (ver != null)
						{
							string localfile = Path.Combine(localpath, serverpath);
							srv.DownloadDocVersion(file, ver, localfile);
						}
					}
				}
			}

			if (ContainsReferenceTo("ProjectDirectories/ImportExportSettingsDirectory"))
			{
				this.DownloadProjectDirectory(srv, "ProjectDirectories/ImportExportSettingsDirectory");
			}

			if (this.ContainsReferenceTo("ProjectFiles/SymbolAndStyleCacheFile"))
			{
				this.DownloadProjectFile(srv, "ProjectFiles/SymbolAndStyleCacheFile");
			}

			if (this.ContainsReferenceTo("ProjectFiles/SubstitutionPalettesFile"))
			{
				this.DownloadProjectFile(srv, "ProjectFiles/SubstitutionPalettesFile");
			}
		}
		/// <summary>
		/// Walks the project item tree depth first. Folders and the directories of named files are
		/// always created locally. Files are downloaded only when bDownloadFiles is true and their
		/// latest version exists and is not cloaked.
		/// </summary>
		protected void DownloadProjectItems(DocumentServer srv, List<PnPProjectItem> items, string localpath, bool bDownloadFiles)
		{
			foreach (PnPProjectItem item in items)
			{
				if (item is PnPProjectFolder)
				{
					PnPProjectFolder relFolder = item as PnPProjectFolder;
					string reldirpath = relFolder.RelativeFolderPath;

					CreateLocalFolder(localpath, reldirpath);

					DownloadProjectItems(srv, relFolder.Children, localpath, bDownloadFiles);
				}
				else if (item is PnPProjectFile)
				{
					PnPProjectFile relFile = item as PnPProjectFile;
					if (!String.IsNullOrEmpty(relFile.RelativeFileName))
					{
						string reldirpath = System.IO.Path.GetDirectoryName(relFile.RelativeFileName);
						CreateLocalFolder(localpath, reldirpath);

						if (bDownloadFiles)
						{
							try
							{
								DocVersion ver = srv.GetLatestDocumentVersion(relFile);
								if (ver != null && !ver.IsCloaked)
								{
									PnPSyncConflicts conflicts = null;
									srv.DownloadDocVersion(relFile, ver, null, out conflicts, false, true);
								}
							}
							catch (DocumentServiceException de)
							{
								// A file with no server counterpart is skipped. Any other server
								// error stops the download.
								if (de.Error != ErrorCode.NoReferenceToServerFile)
								{
									throw;
								}
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Creates the local directory named by the xmlnode setting under the project folder. It
		/// does nothing when the setting resolves to an empty value.
		/// </summary>
		protected void CreateLocalDir(string xmlnode)
		{
			string localpath = OwnerPlantProject.ProjectFolderPath;
			string reldirpath = getProjectDirectoryRelative(xmlnode);
			if (!String.IsNullOrEmpty(reldirpath))
			{
				CreateLocalFolder(localpath, reldirpath);
			}
		}
		/// <summary>
		/// Splits relpath on Path.PathSeparator and creates each resulting level in turn under
		/// basepath. Levels that already exist are left as they are.
		/// </summary>
		protected internal static void CreateLocalFolder(string basepath, string relpath)
		{
			string[] reldirs = relpath.Split((char)System.IO.Path.PathSeparator);

			string fullpath = basepath;
			foreach (string reldirname in reldirs)
			{
				fullpath = System.IO.Path.Combine(fullpath, reldirname);
				if (!Directory.Exists(fullpath))
				{
					Directory.CreateDirectory(fullpath);
				}
			}
		}
		/// <summary>
		/// Reuses the first folder found by a recursive search under parent, and creates a new
		/// folder only when none matches. Calling this again therefore does not duplicate folders.
		/// </summary>
		protected DocFolder CreateFolderCheck(DocumentServer srv, DocFolder parent, string name)
		{
			DocFolder[] existingFolders = srv.FindFolders(parent, name, true);
			if (existingFolders != null && existingFolders.Length > 0)
				return existingFolders[0];

			return srv.CreateFolder(parent, name);
		}
		/// <summary>
		/// Registers the children of parent (or the root ProjectItems when parent is null) with the
		/// server. It recurses into a folder only when the server returns a DocFolder for it, so a
		/// folder the server does not create has its subtree skipped. Conflicts reported by the
		/// server are not examined.
		/// </summary>
		private void AddDocumentsFolder(DocumentServer srv, PnPProjectFolder parent)
		{
			List<PnPProjectItem> children = null;
			if (parent == null)
				children = ProjectItems;
			else
				children = parent.Children;

			if (children == null || children.Count == 0)
				return;

			foreach (PnPProjectItem item in children)
			{
				PnPSyncConflicts conflicts = null;
				if (item.ItemType == PnPDataObjectItemType.Folder)
				{
					DocFolder df = srv.AddProjectItem(item, String.Empty, false, false, null, null, out conflicts) as DocFolder;
					if (df != null)
					{
						PnPProjectFolder pf = item as PnPProjectFolder;
						AddDocumentsFolder(srv, pf);
					}
				}
				else
				{
					srv.AddProjectItem(item, String.Empty, false, false, null, null, out conflicts);
				}
			}
		}
		/// <summary>
		/// Submits this whole project through the server, which returns any synchronization
		/// conflicts through the out parameter.
		/// </summary>
		public virtual void SubmitProjectItems(DocumentServer srv, String notes, SyncHandler syncHandler, out PnPSyncConflicts conflicts)
		{
			srv.SubmitProjectItems(this, notes, syncHandler, out conflicts);
		}
		#endregion

		#endregion
	}
}
