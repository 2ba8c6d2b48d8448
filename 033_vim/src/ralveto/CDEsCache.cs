/*
 * Keeps a per-project SQLite cache of file and folder metadata for several document providers in a
 * ".cde" folder next to the project file. The constructor calls openOrCreate, which reuses the
 * existing database when its stored format numbers match cdeFormats, and otherwise wipes the
 * folder and builds the schema again. Callers read and write through try_transaction_rollback and
 * try_transaction_commit. Both lock the instance and run a delegate inside a transaction; the
 * static lookup helpers take the connection that these wrappers pass in. Clear is static and works
 * on the folder on disk without a connection, deleting the database files, the other files, or
 * both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using SQLite;

namespace ralveto
{
	public partial class Project : IDisposable
	{
		public partial class CDEsCache
		{
			/// <summary>
			/// Provider keys: GetFileExt compares CDELink.Provider against these, and Clear uses
			/// the forge value as a subfolder name under the cache folder.
			/// </summary>
			public const string SubFolderBox = "box";
			public const string SubFolderProcore = "procore";
            public const string SubFolderForge = "forge";
            public const string SubFolderSharePoint = "sharepoint";
		    public const string SubFolderAsite = "asite";

		    public const long EmptyProcoreID = 0L;
			/// <summary>
			/// Name of the cache folder, created inside a directory named after the project file
			/// without its extension.
			/// </summary>
			public const string sub_folder = ".cde";

			/// <summary>
			/// Expected schema format per provider; checkFormats compares each one with the value
			/// stored in the Param table. Changing any of them makes the next open discard the
			/// whole cache folder.
			/// </summary>
			public const int BOX_FORMAT = 0;
			public const int PROCORE_FORMAT = 0;
			public const int FORGE_FORMAT = 0;
			public const int SHAREPOINT_FORMAT = 3;
			public const int ASITE_FORMAT = 0;

			/// <summary>
			/// Pairs each parameter id with the format it must hold; createParams writes these
			/// pairs and checkFormats reads them back in the same order.
			/// </summary>
			private readonly static IReadOnlyCollection<(int id, int fmt)> cdeFormats = new List<(int, int)>
			{
				(Convert.ToInt32(CDEsCache.ParamType.BoxFormat), CDEsCache.BOX_FORMAT),
				(Convert.ToInt32(CDEsCache.ParamType.ProcoreFormat), CDEsCache.PROCORE_FORMAT),
				(Convert.ToInt32(CDEsCache.ParamType.ForgeFormat), CDEsCache.FORGE_FORMAT),
				(Convert.ToInt32(CDEsCache.ParamType.SharepointFormat), CDEsCache.SHAREPOINT_FORMAT),
				(Convert.ToInt32(CDEsCache.ParamType.AsiteFormat), CDEsCache.ASITE_FORMAT),
			};

			private Project project;
			private string folder;
			/// <summary>
			/// Null until openOrCreate succeeds and again after Close; both transaction wrappers
			/// test it under the lock before use.
			/// </summary>
			private SQLiteConnection sqliteConnection;

			public string Folder { get { return folder; } }

			/// <summary>
			/// Runs func inside a transaction that is always rolled back, so it suits reads and
			/// discards any writes. Returns UnexpectedError when the database is closed or the
			/// project is disposed, and turns exceptions into a ResultInfo instead of throwing.
			/// </summary>
			public ResultInfo try_transaction_rollback(Func<SQLiteConnection, ResultInfo> func)
			{
				// Locking on the instance serialises callers with each other and with Close, which
				// takes the same lock.
				lock( this ) {
					// Works on a local copy so the connection used for Begin and Rollback is the
					// one that was checked for null.
					SQLiteConnection l_sqliteConnection = sqliteConnection;
					if( l_sqliteConnection == null ) {
						Log.Write("CDEsCache: DB not opened");
						return new ResultInfo(Result.UnexpectedError, "CDEsCache DB not opened");
					}

					if( project == null || project.IsDisposed ) {
						Log.Write("CDEsCache: project disposed");
						return new ResultInfo(Result.UnexpectedError, "CDEsCache project disposed");
					}

					// When a transaction is already open (a nested call on the same connection),
					// this call neither begins nor rolls back, and leaves that to the outer owner.
					bool in_transaction = l_sqliteConnection.IsInTransaction;
					try {
						if(!in_transaction)
							l_sqliteConnection.BeginTransaction();

						return func(l_sqliteConnection);
					} catch( Exception xc ) {
						Log.Write(xc.ToString());
						return ResultInfo.FromException(xc);
					} finally {
						if(!in_transaction)
							try { l_sqliteConnection.Rollback(); } catch {}
					}
				}
			}
			
			/// <summary>
			/// Same checks and locking as try_transaction_rollback, but the outcome depends on the
			/// result: only Result.Ok commits. Any other result, including NoChanges, rolls back,
			/// and so does an exception. Nested calls leave commit or rollback to the outer
			/// transaction.
			/// </summary>
			public ResultInfo try_transaction_commit(Func<SQLiteConnection, ResultInfo> func)
			{
				lock( this ) {
					SQLiteConnection l_sqliteConnection = sqliteConnection;
					if( l_sqliteConnection == null ) {
						Log.Write("CDEsCache: DB not opened");
						return new ResultInfo(Result.UnexpectedError, "CDEsCache DB not opened");
					}

					if( project == null || project.IsDisposed ) {
						Log.Write("CDEsCache: project disposed");
						return new ResultInfo(Result.UnexpectedError, "CDEsCache project disposed");
					}

					bool in_transaction = l_sqliteConnection.IsInTransaction;
					try {
						if(!in_transaction)
							l_sqliteConnection.BeginTransaction();

						// func decides the outcome through res.res; a delegate that writes but
						// returns something other than Ok loses its writes.
						ResultInfo res = func(l_sqliteConnection);

						if(!in_transaction)
							if( res.res == Result.Ok )
								l_sqliteConnection.Commit();
							else
								l_sqliteConnection.Rollback();

						return res;
					} catch( Exception xc ) {
						Log.Write(xc.ToString());
						if(!in_transaction)
							try { l_sqliteConnection.Rollback(); } catch {}
						return ResultInfo.FromException(xc);
					}
				}
			}

            /// <summary>
            /// Maps a Forge project/item/version/thumbnail combination to a stable numeric file
            /// name and creates the row on first use. Returns null when the database is not open or
            /// the lookup fails.
            /// </summary>
            public string ForgeFileName(string project_id, string item_id, string version_id, bool thumbnail)
            {
                string fileName = null;

                try_transaction_commit(dbc =>
                {
                    forgeFileName rec = dbc.Table<forgeFileName>()
                        .Where(row => row.project_id == project_id && row.item_id == item_id && row.version_id == version_id && row.thumbnail == thumbnail)
                        .FirstOrDefault();

                    if (rec != null)
                    {
                        // An existing row returns NoChanges, which makes try_transaction_commit
                        // roll back the empty transaction instead of committing.
                        fileName = rec.id.ToString();
                        return new ResultInfo(Result.NoChanges);
                    }

                    rec = new forgeFileName
                    {
                        project_id = project_id,
                        item_id = item_id,
                        version_id = version_id,
                        thumbnail = thumbnail,
                    };

                    dbc.Insert(rec);
                    
                    // Relies on Insert filling rec.id with the new row key. For example, if the
                    // new row gets id 42, the file name is "42".
                    fileName = rec.id.ToString();

                    return ResultInfo.Ok;
                });

                return fileName;
            }

            /// <summary>
            /// Reverses ForgeFileName: for "42" it loads row 42 and returns its key fields. A name
            /// that does not parse as an int, or has no row, returns false with null strings and
            /// thumbnail false.
            /// </summary>
            public bool ForgeFileNameInfo(string fileName, out string project_id, out string item_id, out string version_id, out bool thumbnail)
            {
                bool res = false;

                // The lambda cannot assign out parameters, so it writes to these locals and they
                // are copied out once it has run.
                string _project_id = null;
                string _item_id = null;
                string _version_id = null;
                bool _thumbnail = false;

                try_transaction_rollback(dbc =>
                {
                    if (int.TryParse(fileName, out int id))
                    {
                        forgeFileName rec = dbc.Table<forgeFileName>()
                            .Where(row => row.id == id)
                            .FirstOrDefault();

                        if (rec != null)
                        {
                            _project_id = rec.project_id;
                            _item_id = rec.item_id;
                            _version_id = rec.version_id;
                            _thumbnail = rec.thumbnail;
                            res = true;
                        }
                    }

                    return ResultInfo.Ok;
                });

                project_id = _project_id;
                item_id = _item_id;
                version_id = _version_id;
                thumbnail = _thumbnail;

                return res;
            }

            public static bool IsAbsoluteUrl(string url)
            {
                return url?.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ?? false;
            }

            public static string SharepointToLocalPath(string uriString)
            {
                if (IsAbsoluteUrl(uriString) && Uri.TryCreate(uriString, UriKind.Absolute, out var uri))
                    return uri.LocalPath;

                return uriString;
            }

			/// <summary>
			/// Looks up cached SharePoint file metadata. Normalising site first lets a URL form and
			/// a path form of the same site match the stored value.
			/// </summary>
			public static sharePointFileInfo SharepointGetFileInfo(SQLiteConnection dbc, string id, string hostName, string site)
			{
				site = SharepointToLocalPath( site );

				// With neither host nor site given, the lookup uses the file id alone and returns
				// the first row that matches.
				if( hostName == null && site == null ) {
					return dbc.Table<sharePointFileInfo>()
						.Where( row => row.file_id == id ).FirstOrDefault();
	            } else if( sharepointLoginToSite ) {
					return dbc.Table<sharePointFileInfo>()
						.Where( row => row.host_name == hostName && row.file_id == id )
						.FirstOrDefault();
				} else {
					return dbc.Table<sharePointFileInfo>()
						.Where( row => row.host_name == hostName && row.site == site && row.file_id == id )
						.FirstOrDefault();
				}
			}

			/// <summary>
			/// Same three-way lookup as SharepointGetFileInfo, applied to folder rows keyed by
			/// folder_id.
			/// </summary>
			public static sharePointFolderInfo SharepointGetFolderInfo(SQLiteConnection dbc, string id, string hostName, string site)
			{
				site = SharepointToLocalPath( site );

				if( hostName == null && site == null ) {
					return dbc.Table<sharePointFolderInfo>()
						.Where( row => row.folder_id == id ).FirstOrDefault();
				} else if( sharepointLoginToSite ) {
					return dbc.Table<sharePointFolderInfo>()
						.Where( row => row.host_name == hostName && row.folder_id == id )
						.FirstOrDefault();
				} else {
					return dbc.Table<sharePointFolderInfo>()
						.Where( row => row.host_name == hostName && row.site == site && row.folder_id == id )
						.FirstOrDefault();
				}
			}

			/// <summary>
			/// Same three-way lookup as SharepointGetFileInfo, applied to the version rows of a
			/// file.
			/// </summary>
			public static sharePointFileVersions SharepointGetFileVersions(SQLiteConnection dbc, string id, string hostName, string site)
			{
				site = SharepointToLocalPath( site );

				if( hostName == null && site == null ) {
					return dbc.Table<sharePointFileVersions>()
						.Where( row => row.file_id == id ).FirstOrDefault();
				} else if( sharepointLoginToSite ) {
					return dbc.Table<sharePointFileVersions>()
						.Where( row => row.host_name == hostName && row.file_id == id )
						.FirstOrDefault();
				} else {
					return dbc.Table<sharePointFileVersions>()
						.Where( row => row.host_name == hostName && row.site == site && row.file_id == id )
						.FirstOrDefault();
				}
			}

            /// <summary>
            /// Looks up cached Asite folder metadata. ShortId values are converted to strings
            /// because the table stores text.
            /// </summary>
            public static asiteFolderInfo AsiteGetFolderInfo(SQLiteConnection dbc, ralveto.CDE.Asite.ShortId shortId, string hostName, ralveto.CDE.Asite.ShortId workspaceId)
            {
                string id = (string)shortId;                
                asiteFolderInfo folderInfo;

                // The id alone is used only when both the host is null and the workspace is null
                // or empty; if either is set, the query requires host, workspace and id to match
                // together.
                if ((hostName == null) && ralveto.CDE.Asite.ShortId.IsNullOrEmpty(workspaceId))
                {
                    folderInfo = dbc.Table<asiteFolderInfo>().Where(row => row.folder_id == id).FirstOrDefault();
                }
                else
                {
                    string workspace = (string)workspaceId;
                    folderInfo = dbc.Table<asiteFolderInfo>().Where(row => row.host_name == hostName && row.workspace == workspace && row.folder_id == id).FirstOrDefault();
                }

                return folderInfo;
            }

            /// <summary>
            /// Same lookup rule as AsiteGetFolderInfo, applied to file rows keyed by file_id.
            /// </summary>
            public static asiteFileInfo AsiteGetFileInfo(SQLiteConnection dbc, ralveto.CDE.Asite.ShortId shortId, string hostName, ralveto.CDE.Asite.ShortId workspaceId)
			{
                string id = (string)shortId;
                asiteFileInfo fileInfo;

                if ((hostName == null) && ralveto.CDE.Asite.ShortId.IsNullOrEmpty(workspaceId))
                {
                    fileInfo = dbc.Table<asiteFileInfo>().Where(row => row.file_id == id).FirstOrDefault();
                }
                else
                {
                    string workspace = (string)workspaceId;
                    fileInfo = dbc.Table<asiteFileInfo>().Where(row => row.host_name == hostName && row.workspace == workspace && row.file_id == id).FirstOrDefault();
                }

                return fileInfo;
			}

			/// <summary>
			/// Same lookup rule as AsiteGetFolderInfo, applied to the version rows of a file.
			/// </summary>
			public static asiteFileVersions AsiteGetFileVersions(SQLiteConnection dbc, ralveto.CDE.Asite.ShortId shortId, string hostName, ralveto.CDE.Asite.ShortId workspaceId)
			{
                string id = (string)shortId;
                asiteFileVersions fileInfo;

                if ((hostName == null) && ralveto.CDE.Asite.ShortId.IsNullOrEmpty(workspaceId))
                {
                    fileInfo = dbc.Table<asiteFileVersions>().Where(row => row.file_id == id).FirstOrDefault();
                }
                else
                {
                    string workspace = (string)workspaceId;
                    fileInfo = dbc.Table<asiteFileVersions>().Where(row => row.host_name == hostName && row.workspace == workspace && row.file_id == id).FirstOrDefault();
                }

                return fileInfo;
			}

			/// <summary>
			/// Opens the cache for the current project path or rebuilds it. Any previous connection
			/// is closed first, so calling this again starts fresh.
			/// </summary>
			private void openOrCreate()
			{
				Close();

				if( project.IsDisposed )
					return;

				// For a project at "C:\p\a.prj" this gives "C:\p\a\.cde", and the database becomes
				// "C:\p\a\.cde\.db".
				folder = Path.Combine( Path.Combine( Path.GetDirectoryName( project.ProjectPath ), Path.GetFileNameWithoutExtension( project.ProjectPath ) ), sub_folder );
				string dbPath = Path.Combine( folder, ".db" );

				bool isCreated = false;
				openExisting(dbPath);

				// A null connection here means the file was missing, failed to open, or had a
				// format mismatch.
				if(sqliteConnection == null) {
					isCreated = true;

					try {
						if( Directory.Exists( folder ) ) {
							// Deletes the whole cache folder, not just the database, so cached
							// files cannot outlive the metadata that described them.
							Directory.Delete( folder, true );
						}

						Directory.CreateDirectory( folder );

						sqliteConnection = new SQLiteConnection( new SQLiteConnectionString( dbPath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true, storeTimeSpanAsTicks: true ) );
					} catch( Exception xc ) {
						Log.Write(xc.ToString());
						return;
					}
				}

				try {
					// Waits up to 10 seconds on a locked database before failing instead of
					// failing at once.
					sqliteConnection.BusyTimeout = TimeSpan.FromSeconds( 10.0 );
					sqliteConnection.ExecuteScalar<string>(
						string.Format( "PRAGMA journal_mode = DELETE" ) );

					// A fresh database gets its whole schema and format stamps in one transaction.
					// Reused files were already brought up to date by openExisting.
					if( isCreated ) {
						sqliteConnection.BeginTransaction();

						sqliteConnection.CreateTable<procoreFolderInfo>();
						sqliteConnection.CreateTable<procoreFileInfo>();
						sqliteConnection.CreateIndex( "procoreFolderInfoIndex", "procoreFolderInfo", new string[] { "company_id", "project_id", "folder_id" } );
						sqliteConnection.CreateIndex( "procoreFileInfoIndex", "procoreFileInfo", new string[] { "company_id", "project_id", "file_id" } );

						sqliteConnection.CreateTable<boxFolderInfo>();
						sqliteConnection.CreateTable<boxFileInfo>();
						sqliteConnection.CreateTable<boxFileVersions>();

						createParams(sqliteConnection);
						createForgeTables(sqliteConnection);
						createSharePointTables(sqliteConnection);
                        createAsiteTables(sqliteConnection);
                        sqliteConnection.Commit();
					}
				} catch( Exception xc ) {
					Log.Write(xc.ToString());
				}
			}

			/// <summary>
			/// Takes the same lock as the transaction wrappers, so a running delegate finishes
			/// before the connection is closed and set to null.
			/// </summary>
			public void Close()
			{
				lock( this ) {
					if( sqliteConnection != null ) {
						sqliteConnection.Close();
						sqliteConnection = null;
					}
				}
			}

			/// <summary>
			/// Returns the cached state of the file a CDELink points to. The provider decides which
			/// table is read and how the link fields map to its keys. Returns null for an unknown
			/// provider, a missing row or a closed database.
			/// </summary>
			public FileExt GetFileExt(CDELink cde_link)
			{
				Project.CDEsCache.FileExt fileExt = null;
				if( cde_link.Provider == SubFolderProcore ) {
					try_transaction_rollback(dbc =>
					{
						long company_id, project_id, file_id;
						// Procore keys are numeric, so all three ids must be present and parse as
						// long; otherwise nothing is looked up.
						if( cde_link.CompanyId != null
							&& cde_link.ProjectId != null
							&& cde_link.FileId != null
							&& long.TryParse( cde_link.CompanyId, out company_id )
							&& long.TryParse( cde_link.ProjectId, out project_id )
							&& long.TryParse( cde_link.FileId, out file_id ) ) {
							var procoreFileInfo = dbc.Table<procoreFileInfo>().Where( row => row.company_id == company_id && row.project_id == project_id && row.file_id == file_id ).FirstOrDefault();
							if( procoreFileInfo != null ) {
								fileExt = new FileExt() {
									mao = procoreFileInfo.mao,
									updated_at = new DateTime( procoreFileInfo.updated_at.Ticks, DateTimeKind.Utc ),
									synced_at = new DateTime( procoreFileInfo.synced_at.Ticks, DateTimeKind.Utc ),
									opened_at = new DateTime( procoreFileInfo.opened_at.Ticks, DateTimeKind.Utc ),
								};
							}
						}
						return ResultInfo.Ok;
					} );
				} else if( cde_link.Provider == SubFolderBox ) {
					try_transaction_rollback(dbc =>
					{
						// Box files are matched on file id alone.
						var boxFileInfo = dbc.Table<boxFileInfo>().Where( row => row.file_id == cde_link.FileId ).FirstOrDefault();
						if( boxFileInfo != null ) {
							fileExt = new FileExt() {
								mao = boxFileInfo.mao,
								updated_at = new DateTime( boxFileInfo.updated_at.Ticks, DateTimeKind.Utc ),
								synced_at = new DateTime( boxFileInfo.synced_at.Ticks, DateTimeKind.Utc ),
								opened_at = new DateTime( boxFileInfo.opened_at.Ticks, DateTimeKind.Utc ),
							};
						}
						return ResultInfo.Ok;
					} );
				} else if( cde_link.Provider == SubFolderForge ) {
					try_transaction_rollback(dbc =>
					{
						// For Forge, the link's ProjectId and FileId map to project_id and
						// item_id.
						var Info = dbc.Table<forgeItemInfo>().Where( row => row.project_id == cde_link.ProjectId && row.item_id == cde_link.FileId ).FirstOrDefault();
						if( Info != null ) {
							fileExt = new FileExt() {
								mao = Info.mao,
								updated_at = new DateTime( Info.updated_at.Ticks, DateTimeKind.Utc ),
								synced_at = new DateTime( Info.synced_at.Ticks, DateTimeKind.Utc ),
								opened_at = new DateTime( Info.opened_at.Ticks, DateTimeKind.Utc ),
							};
						}
						return ResultInfo.Ok;
					} );
				} else if( cde_link.Provider == SubFolderSharePoint ) {
					try_transaction_rollback(dbc =>
					{
						// For SharePoint, the link's CompanyId holds the host name and ProjectId
						// holds the site.
						var hostName = cde_link.CompanyId;
						var site = cde_link.ProjectId;
						var Info = SharepointGetFileInfo(dbc, cde_link.FileId, hostName, site);
						if( Info != null ) {
							fileExt = new FileExt() {
								mao = Info.mao,
								updated_at = new DateTime( Info.updated_at.Ticks, DateTimeKind.Utc ),
								synced_at = new DateTime( Info.synced_at.Ticks, DateTimeKind.Utc ),
								opened_at = new DateTime( Info.opened_at.Ticks, DateTimeKind.Utc ),
							};
						}
						return ResultInfo.Ok;
					} );
				} else if( cde_link.Provider == SubFolderAsite ) {
                    try_transaction_rollback(dbc =>
                    {
                        var hostName = cde_link.CompanyId;
                        var workspace = cde_link.ProjectId;
                        // The link's FileId is parsed into an Asite id and narrowed to a ShortId
                        // before the lookup. ProjectId is used as the workspace.
                        var Info = AsiteGetFileInfo(dbc, (ralveto.CDE.Asite.ShortId)ralveto.CDE.Asite.Id.FromCDELink(cde_link.FileId), hostName, (ralveto.CDE.Asite.ShortId)workspace);
                        if (Info != null)
                        {
                            fileExt = new FileExt()
                            {
                                mao = Info.mao,
                                updated_at = new DateTime(Info.updated_at.Ticks, DateTimeKind.Utc),
                                synced_at = new DateTime(Info.synced_at.Ticks, DateTimeKind.Utc),
                                opened_at = new DateTime(Info.opened_at.Ticks, DateTimeKind.Utc),
                            };
                        }
                        return ResultInfo.Ok;
                    });
                } else {
					Log.Write("Unknown provider '{0}'", cde_link.Provider);
				}
                return fileExt;
			}

			/// <summary>
			/// project must not be null, because openOrCreate reads project.IsDisposed before any
			/// null check.
			/// </summary>
			public CDEsCache(Project project)
			{
				this.project = project;
				openOrCreate();
			}

			/// <summary>
			/// Deletes cache data for a project without opening it. Both out results start as Ok
			/// and stay Ok when nothing is asked for, when FolderName is empty or when the cache
			/// folder does not exist.
			/// </summary>
			public static void Clear(ProjectReference projectReference, bool isClearDb, bool isClearContent, out ResultInfo resClearDb, out ResultInfo resClearContent)
			{
				resClearDb      = ResultInfo.Ok;
				resClearContent = ResultInfo.Ok;

				if(!isClearDb && !isClearContent)
					return;

				try {
					if( string.IsNullOrEmpty( projectReference.FolderName ) )
						return;

					string cacheFolder = Path.Combine(ProjectReference.MakeProjectDir(projectReference.FolderName), sub_folder);
					if(!Directory.Exists(cacheFolder))
						return;

					Log.Write("CDEsCache.Clear {0}/{1}: {2}", isClearDb, isClearContent, cacheFolder);

					// Clearing both removes the folder in one call; only the partial modes need
					// the file-by-file walk below.
					if( isClearDb & isClearContent ) {
						Directory.Delete( cacheFolder, true );
					} else {
						// Holds lower-cased full paths of the SQLite database and its side files,
						// so comparisons ignore case.
						var db_path_files = new HashSet<string>();

						ResultInfo _resClearDb      = ResultInfo.Ok;
						ResultInfo _resClearContent = ResultInfo.Ok;

						// Declared before assignment so the lambda can call itself on subfolders.
						// It returns true only when it removed everything in the folder.
						Func<DirectoryInfo, bool> clear = null;
						clear = folder =>
						{
							bool isNoFiles = true;

							var files = folder.GetFiles();
							if(files != null) {
								foreach( var file in files ) {
									var fileName = file.Name;
									if( ".".Equals(fileName) || "..".Equals(fileName) )
										continue;

									var fullName = Path.GetFullPath(file.FullName).ToLowerInvariant();
									bool isDb    = db_path_files.Contains(fullName);

									// When clearing content, database files are skipped; when
									// clearing only the database, everything else is skipped. A
									// skipped file keeps its folder non-empty.
									if( isClearContent ) {
										if( isDb ) {
											isNoFiles = false;
											continue;
										}
									} else if( isClearDb ) {
										if( !isDb ) {
											isNoFiles = false;
											continue;
										}
									}

									try {
										// A read-only file is made writable first, because Delete
										// would otherwise fail on it.
										if( file.IsReadOnly )
											file.IsReadOnly = false;
										file.Delete();
									} catch( Exception xc ) {
										Log.Write(xc.ToString());

										ResultInfo res = ResultInfo.FromException(xc);
										// Failures are recorded for the mode being run, with
										// content taking precedence; a later failure overwrites an
										// earlier one.
										if      (isClearContent) _resClearContent = res;
										else if (isClearDb     ) _resClearDb      = res;

										isNoFiles = false;
									}
								}
							}

							var folders = folder.GetDirectories();
							if(folders != null) {
								foreach( var item in folders ) {
									var folderName = item.Name;
									if( ".".Equals(folderName) || "..".Equals(folderName) )
										continue;

									// A subfolder is removed only when the recursive pass emptied
									// it.
									if( clear(item) ) {
										try {
											item.Delete();
										} catch( Exception xc ) {
											Log.Write(xc.ToString());

											ResultInfo res = ResultInfo.FromException(xc);
											if      (isClearContent) _resClearContent = res;
											else if (isClearDb     ) _resClearDb      = res;

											isNoFiles = false;
										}
									} else {
										isNoFiles = false;
									}
								}
							}

							return isNoFiles;
						};

						// The set is filled before the walk starts; the lambda reads it when it
						// runs, not when it was built.
						db_path_files.Add(Path.GetFullPath(Path.Combine(cacheFolder, ".db")             ).ToLowerInvariant());
						db_path_files.Add(Path.GetFullPath(Path.Combine(cacheFolder, ".db-shm")         ).ToLowerInvariant());
						db_path_files.Add(Path.GetFullPath(Path.Combine(cacheFolder, ".db-wal")         ).ToLowerInvariant());
						db_path_files.Add(Path.GetFullPath(Path.Combine(cacheFolder, ".db-journal")     ).ToLowerInvariant());

						clear(new DirectoryInfo(cacheFolder));

						resClearDb      = _resClearDb;
						resClearContent = _resClearContent;

						// Clearing only the database also removes the forge subfolder, which the
						// walk keeps because it holds no database files.
						if( isClearDb && !isClearContent ) {
							var forgeFolder = Path.Combine( cacheFolder, SubFolderForge );
							try {
								if( Directory.Exists( forgeFolder ) )
									Directory.Delete( forgeFolder, true );
							} catch( Exception xc ) {
								Log.Write(xc.ToString());

								ResultInfo res = ResultInfo.FromException(xc);
								resClearDb      = res;
								resClearContent = res;
							}
						}
					}
				} catch( Exception xc ) {
					Log.Write(xc.ToString());
					ResultInfo res  = ResultInfo.FromException(xc);
					resClearDb      = res;
					resClearContent = res;
				}
			}

			/// <summary>
			/// Static and shared by every cache; while true, SharePoint lookups that get a host
			/// ignore the site.
			/// </summary>
			private static bool sharepointLoginToSite = true;

			/// <summary>
			/// Creates the Forge tables and their lookup indexes. openExisting calls it when
			/// forgeTopFolders is missing, and openOrCreate calls it for a new database.
			/// </summary>
			static internal void createForgeTables(SQLiteConnection dbc)
			{
				dbc.CreateTable<forgeTopFolders>();
				dbc.CreateTable<forgeFolderInfo>();
				dbc.CreateTable<forgeFolderContents>();
				dbc.CreateTable<forgeItemInfo>();
				dbc.CreateTable<forgeItemVersions>();
				dbc.CreateTable<forgeFileName>();
				// Indexes follow the key columns used in lookups, such as project_id, item_id,
				// version_id and thumbnail in ForgeFileName.
				dbc.CreateIndex("forgeFolderInfoIndex", "forgeFolderInfo", new string[] { "project_id", "folder_id" } );
				dbc.CreateIndex("forgeFolderContentsIndex", "forgeFolderContents", new string[] { "project_id", "folder_id" } );
				dbc.CreateIndex("forgeItemInfoIndex", "forgeItemInfo", new string[] { "project_id", "item_id" } );
				dbc.CreateIndex("forgeItemVersionsIndex", "forgeItemVersions", new string[] { "project_id", "item_id" } );
				dbc.CreateIndex("forgeFileNameIndex", "forgeFileName", new string[] { "project_id", "item_id", "version_id", "thumbnail" } );
            }

			static internal void createSharePointTables(SQLiteConnection dbc)
			{
				dbc.CreateTable<sharePointFolderInfo>();
				dbc.CreateTable<sharePointLibraries>();
				dbc.CreateTable<sharePointFileInfo>();
				dbc.CreateTable<sharePointFileVersions>();
				dbc.CreateTable<sharePointLibraries>();
			}

            static internal void createAsiteTables(SQLiteConnection dbc)
			{
				dbc.CreateTable<asiteFolderInfo>();
				dbc.CreateTable<asiteFolderInfoPages>();
				dbc.CreateTable<asiteFileInfo>();
				dbc.CreateTable<asiteFileVersions>();
			}

			/// <summary>
			/// Stamps the current formats: one row per cdeFormats id is inserted, then its integer
			/// value is set by an update on the same id.
			/// </summary>
			static internal void createParams(SQLiteConnection dbc)
			{
				dbc.CreateTable<ParamAsBlob>();
				var paramAsBlob = new ParamAsBlob();
				foreach( var cdeFormat in cdeFormats ) {
					int id = cdeFormat.id;
					paramAsBlob.id = id;
					dbc.Insert( paramAsBlob );
				}

				foreach( var cdeFormat in cdeFormats ) {
					int id = cdeFormat.id;
					int fmt = cdeFormat.fmt;
					dbc.Update( new ParamAsInt() { id = id, value = fmt } );
				}
			}

			/// <summary>
			/// Opens an existing database and brings its schema up to date. A file that has no
			/// Param table is stamped with the current formats. Any format mismatch deletes the
			/// file and leaves sqliteConnection null, so openOrCreate rebuilds from scratch.
			/// Missing provider tables are created in place, and the existing cache is kept.
			/// </summary>
			/// <summary>True when the open cache database has a table of that name.</summary>
			private bool tableIsExists(string tableName) => tableExists(tableName);

			/// <summary>
			/// A missing file leaves sqliteConnection null, and openOrCreate then creates the
			/// database.
			/// </summary>
			private void openExisting(string dbPath)
			{
				if(File.Exists(dbPath)) {
					try {
						sqliteConnection = new SQLiteConnection( new SQLiteConnectionString( dbPath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true, storeTimeSpanAsTicks: true ) );

						// A file without a Param table is treated as current and stamped, so it is
						// not checked against cdeFormats.
						if( !tableIsExists( "Param" ) ) {
							createParams(sqliteConnection);
						} else if( !checkFormats(sqliteConnection) ) {
							try { sqliteConnection.Dispose(); } catch (Exception xc) { Log.Write(xc.ToString()); }
							sqliteConnection = null;
							// Deleting the database file makes openOrCreate take its create path,
							// which also wipes the rest of the folder.
							Utils.TryDeleteFile(dbPath);
							return;
						}

						if( !tableIsExists( "forgeTopFolders" ) )
							createForgeTables(sqliteConnection);

						if( !tableIsExists( "sharePointFolderInfo" ) )
							createSharePointTables(sqliteConnection);
						else {
							// Covers databases whose SharePoint tables exist but lack the
							// libraries table.
							if( !tableIsExists( "sharePointLibraries" ) )
								sqliteConnection.CreateTable<sharePointLibraries>();
						}

						if( !tableIsExists( "asiteFolderInfo" ) )
							createAsiteTables(sqliteConnection);
						else {
							// Covers databases whose Asite tables exist but lack the pages table.
							if( !tableIsExists( "asiteFolderInfoPages" ) )
								sqliteConnection.CreateTable<asiteFolderInfoPages>();
						}

					} catch( Exception xc ) {
						Log.Write(xc.ToString());
					}
				}
			}

			/// <summary>
			/// Compares each stored format with the expected one and checks every entry before
			/// returning, so each mismatch is logged. A missing row counts as 0, which matches the
			/// providers whose format is 0. For SharePoint, a stored 2 against the expected 3
			/// returns false.
			/// </summary>
			static internal bool checkFormats(SQLiteConnection dbc)
			{
				bool ok = true;
				using( new Utils.LogStopwatch("CDE DB versions:") ) {
					foreach( var cdeFormat in cdeFormats ) {
						int id = cdeFormat.id;
						int fmt = cdeFormat.fmt;
						var param =
							dbc.Find<ParamAsInt>( id );
						int fmtInCache = param?.value ?? 0;
						if( fmtInCache != fmt ) {
							Log.Write(string.Format("Unexpected {0} {1}. expected {2}. All CDE caches will be cleared", (ParamType)id, fmtInCache, fmt));
							ok = false;
						}
						Log.Write(string.Format("{0,-20}: {1}", (ParamType)id, fmt));
					}
				}
				return ok;
			}
		}
	}
}
