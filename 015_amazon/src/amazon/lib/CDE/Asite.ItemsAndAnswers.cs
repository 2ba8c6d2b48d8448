/*
 * Holds the Asite item models (files, folders, users, versions) and the answer objects built from
 * Asite XML responses. Each answer class takes the raw response string, parses it through
 * ParseHelpers and exposes typed lists; paged answers are merged with Append. AnswerFolders takes
 * child folders from a FoldersCache when one is given. That cache flattens a folder tree into a
 * dictionary keyed by folder ID under a lock and expires after a timeout. WorkspacesResult ties an
 * app context to a linked cancellation token so that a workspace request can be cancelled by host
 * name.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Serialization;

using ralveto;
using vim.AppOp;

using Id = ralveto.CDE.Asite.Id;
using ShortId = ralveto.CDE.Asite.ShortId;
using GlobalConfig = ralveto.Utils.GlobalConfig;

namespace amazon.lib.CDE
{
	public partial class Asite : CDEBase
	{

		#region DT_MJUDO_Object

		public abstract class Item : ICDEItem
		{
			public AsiteUser Author { get; set; }

			public abstract ralveto.CDE.Asite.Id id { get; }

			public AsiteUser ModifiedBy { get; set; }

			public string Name { get; set; }

			/// <summary>
			/// The lowercase name is an alias of Name, so reading or writing either one touches the
			/// same value.
			/// </summary>
			public string name { get => Name; set => Name = value; }

			public DateTime TimeCreated { get; set; }

			public DateTime TimeLastModified { get; set; }

			[XmlElement( ElementName = "ParentFolderID" )]
			public string ParentFolderID { get; set; }

			public string Title { get; set; }
		}


		#endregion DT_MJUDO_Object


		public class File : Item
		{
			public const string TypeName = "File";

			public long Length { get; set; }

			public int RevNumber { get; set; }

			public int IssueNo { get; set; }

			public virtual string Revision_ID { get; set; }

			[XmlElement( "DocumentId" )]
			public string DocumentId { get; set; }

			/// <summary>
			/// for compability with boxFileInfo
			/// </summary>
			public string RevisionKey => RevNumber.ToString();

			/// <summary>
			/// The id is composed from ParentFolderID and DocumentId; the File(string) constructor
			/// reverses this with DecomposeFileId, so the two helpers must stay in step.
			/// </summary>
			public override ralveto.CDE.Asite.Id id
			{
				get
				{
					return new ralveto.CDE.Asite.Id( ralveto.CDE.Asite.ComposeFileIdStr( ParentFolderID, DocumentId ) );
				}
			}

			public File()
			{
			}

			/// <summary>
			/// The Id is cast to its string form and handed to the string constructor.
			/// </summary>
			public File( ralveto.CDE.Asite.Id id ) : this( ( string ) id ) { }

			public File( string id )
			{
				// Both a null id and an empty id throw ArgumentNullException.
				if( string.IsNullOrEmpty( id ) )
				{
					throw new ArgumentNullException( "id" );
				}

				var (parent_id, doc_id) = ralveto.CDE.Asite.DecomposeFileId( id );
				ParentFolderID = parent_id;
				DocumentId = doc_id;
			}

		};


		public class Folder : Item
		{
			public virtual string FolderID { get; set; }

			public virtual bool IsActive { get; set; }

			public override ralveto.CDE.Asite.Id id
			{
				get
				{
					return new ralveto.CDE.Asite.Id( FolderID );
				}
			}

			/// <summary>
			/// IsRoot is true exactly when ParentFolderID is null; it never yields null, even
			/// though the type is bool?.
			/// </summary>
			public bool? IsRoot => ParentFolderID == null;
		};


		public class AnswerFileInfo
		{
			public string RawText { get; private set; }

			public amazon.lib.CDE.Asite.File file { get; private set; }

			public AnswerFileInfo( string response, amazon.lib.CDE.Asite.File refFile )
			{
				var info = Helpers.ParseHelpers.ParseAsiteResponceXML( response );

				// Only the first revision detail in the response is used.
				file = info.DocInfo_RevisionDetailsVO[ 0 ];

				// Copying DocumentId and ParentFolderID from refFile makes the parsed file's id
				// equal to refFile.id, because id is composed from just these two fields.
				if( refFile != null )
				{
					file.DocumentId = refFile.DocumentId;
					file.ParentFolderID = refFile.ParentFolderID;
				}

				RawText = response;
			}
		}


		/// <summary>
		/// T is the concrete answer type itself, so Append accepts only pages of the same kind; IT
		/// is the item type.
		/// </summary>
		public class AnswerResponse<T, IT> where T : AnswerResponse<T, IT>
		{
			public string RawText { get; protected set; }

			public List<string> RawTexts { get; protected set; }

			public IReadOnlyList<IT> Items { get; protected set; }

			public bool HasMoreData { get; protected set; }

			/// <summary>
			/// Builds a new list instead of changing Items in place; for example, 3 items plus a
			/// page of 2 gives 5. HasMoreData is left unchanged. The page's RawText is kept only if
			/// RawTexts was created.
			/// </summary>
			public void Append( T page )
			{
				List<IT> newFiles = new List<IT>( Items );
				newFiles.AddRange( page.Items );
				Items = newFiles;

				RawTexts?.Add( page.RawText );
			}
		};

		internal class AnswerFolderInfo : AnswerResponse<AnswerFolderInfo, File>
		{
			public IEnumerable<string> NextUrls;

			public asiteDataListFolderVO folder { get; private set; }

			public IReadOnlyList<File> Files { get => Items; }

			// the page number this answer was built for (the step it was made with)
			public int Version { get; private set; }

			public AnswerFolderInfo( string response, int step = 0 )
			{
				// Version records the step (page number) passed in.
				Version = step;
				var info = Helpers.ParseHelpers.ParseAsiteResponceXML( response );

				if( info.URI != null )
					NextUrls = info.URI.ToList();

				folder = info.folderVO;

				Items = info.Files?.ToList<File>() ?? new List<File>();

				// Example: step 0 with 2 URIs gives true; step 2 with 2 URIs gives false; a
				// response with no URI gives false.
				HasMoreData = step < ( info.URI?.Length ?? 0 ) && ( info.URI != null );

				RawText = response;

				RawTexts = new List<string>();
			}

			/// <summary> fill this with files from cached pages (separately stored) </summary>
			public void AppendFilesFromPages( SQLite.SQLiteConnection dbc, string folder_id )
			{
				// Each cached page body is parsed again with step 0. Only its files are appended,
				// in the order the table yields them; each page's folder and NextUrls are dropped.
				foreach( var page in dbc.Table<ralveto.Project.CDEsCache.asiteFolderInfoPages>().Where( row => row.asiteFolderInfoId == folder_id ) )
				{
					AnswerFolderInfo answerPage = new AnswerFolderInfo( page.body, 0 );
					Append( answerPage );
				}
			}
		}

		public class AnswerFolders
		{
			public Folder Folder { get; protected set; }

			public IReadOnlyList<Folder> Folders { get; protected set; }

			/// <summary>
			/// A null argument raises ArgumentException, not ArgumentNullException.
			/// </summary>
			internal AnswerFolders( AnswerFolderInfo folderInfo, ralveto.CDE.Asite.Id folderId, FoldersCache? foldersCache )
			{
				if( folderInfo == null )
					throw new ArgumentException( "folderInfo is null" );

				if( folderId == null )
					throw new ArgumentException( "folderId is null" );

				Folder = folderInfo.folder;

				asiteDataListFolderVO[]? folders = null;

				// When a cache is given, child folders come only from it. If folderId is not
				// cached, Folders ends up empty even if the response has children. The cached
				// entry fills Folder only when the response had none.
				if( foldersCache != null )
				{	// this cache works only for Workspaces.
					if( folderId != null && foldersCache.TryGet( folderId, out var tmpFolder ) )
					{
						folders = tmpFolder.Folders;
						if( Folder == null )
							Folder = tmpFolder;
					}
				}
				else
					folders = folderInfo?.folder?.Folders;

				// The folder VOs are exposed as Folder items; a null array gives an empty list.
				Folders = folders?.ToList<Folder>() ?? new List<Folder>();
			}
		}



		internal class FoldersCache
		{
			/// <summary>
			/// The default lifetime is 60 seconds.
			/// </summary>
			private const long defaultTimeoutMS = 60_000;

			private readonly Dictionary<ShortId, asiteDataListFolderVO> _folders = new();
			private Stopwatch? _lifeTime;
			private long _timeoutMS = defaultTimeoutMS;
			private readonly object locker = new object();

			internal ShortId WorkspaceId { get; private set; }

			/// <summary>
			/// The stopwatch is stopped but kept, so IsExpired keeps comparing its frozen elapsed
			/// time.
			/// </summary>
			internal void Reset()
			{
				Log.Write( GlobalConfig.LogFlag.Debug, $"{nameof( Asite )}.{nameof( FoldersCache )}.{nameof( Reset )}" );
				lock( locker )
				{
					_folders.Clear();
					WorkspaceId = null;
					_lifeTime?.Stop();
				};
			}

			/// <summary>
			/// A null foldersInfo leaves the cache as it was. The timeout is stored outside the
			/// lock; the clear and refill happen inside it.
			/// </summary>
			internal void Set( ShortId workspaceId, AnswerFolderInfo foldersInfo, long timeoutMS = defaultTimeoutMS )
			{
				if( foldersInfo is null )
					return;

				Log.Write( GlobalConfig.LogFlag.Debug, $"{nameof( Asite )}.{nameof( Reset )} {nameof( FoldersCache )}" );

				_timeoutMS = timeoutMS;
				lock( locker )
				{
					_lifeTime = Stopwatch.StartNew();
					WorkspaceId = workspaceId;
					_folders.Clear();

					// The lock is already held here, so the internal walk is used. The action
					// always returns true, so the whole tree, root included, is indexed.
					// Dictionary.Add throws if a folder ID occurs twice.
					TraverseChildsInt( foldersInfo.folder, ( asiteDataListFolderVO folder ) =>
					{
						_folders.Add( folder.FolderID, folder );
						return true;
					} );
				};
			}

			internal bool TryGet( ShortId id, out asiteDataListFolderVO? folder )
			{
				lock( locker )
					return _folders.TryGetValue( id, out folder );
			}

			internal bool TraverseChilds( asiteDataListFolderVO folder, Predicate<asiteDataListFolderVO> action )
			{
				lock( locker )
					return TraverseChildsInt( folder, action );
			}

			/// <summary>
			/// Depth-first, parent before children. If the action returns false, the walk stops and
			/// false propagates up. A null folder counts as success. Example: root A has children B
			/// and C; if the action returns false on B, C is never visited and the result is false.
			/// </summary>
			private bool TraverseChildsInt( asiteDataListFolderVO? folder, Predicate<asiteDataListFolderVO> action )
			{
				if( folder == null )
					return true;

				if( !action( folder ) )
					return false;

				if( folder.Folders != null )
				{
					foreach( var child in folder.Folders )
					{
						if( !TraverseChildsInt( child, action ) )
							return false;
					}
				}
				return true;
			}

			/// <summary>
			/// Reads the count without taking the lock.
			/// </summary>
			internal bool IsEmpty => _folders.Count == 0;

			/// <summary>
			/// With no stopwatch, the lifted comparison with null gives false, so a cache that was
			/// never set is not expired. With the default timeout it becomes true after 60,001 ms.
			/// </summary>
			internal bool IsExpired => _lifeTime?.ElapsedMilliseconds > _timeoutMS;
		}


		public class AnswerFolderContent : AnswerFolders
		{
			/// <summary>
			/// Files only
			/// </summary>
			public IReadOnlyList<File> Files { get; private set; }

			internal AnswerFolderContent( AnswerFolderInfo folderInfo, ralveto.CDE.Asite.Id folderId, FoldersCache? foldersCache ) : base( folderInfo, folderId, foldersCache )
			{
				// Files always come from the response items, whether or not the cache was used.
				Files = folderInfo.Items?.ToList() ?? new List<File>();
			}
		}




		public class AnswerWorkspaces
		{
			public IReadOnlyList<Workspace> Workspaces { get; private set; }

			public bool HasMoreData { get; private set; }

			/// <summary>
			/// Only the workspace list is merged; HasMoreData is not touched.
			/// </summary>
			public void Append( AnswerWorkspaces page )
			{
				List<Workspace> newWorkspaces = new List<Workspace>( Workspaces );
				newWorkspaces.AddRange( page.Workspaces );
				Workspaces = newWorkspaces;
			}

			public AnswerWorkspaces( string response )
			{
				Helpers.ParseHelpers.ParseAsiteResponceXML( response );
				var xdoc = new XmlDocument();
				xdoc.LoadXml( response );
				// Every child node of the asiteDataList root becomes one Workspace, in document
				// order.
				XmlElement list = xdoc[ "asiteDataList" ];

				var workspaces = new List<Workspace>();

				foreach( XmlNode node in list.ChildNodes )
				{
					var workspace = Workspace.FromNode( node );
					workspaces.Add( workspace );
				}

				Workspaces = workspaces;
			}
		}


		private class WorkspacesResult
		{
			public vim.AppOp.Context context;

			public string hostName { get; private set; }

			public CancellationTokenSource? cancellationTokenSource { get; private set; }

			public CancellationTokenSource? cancellationByHostName { get; private set; }

			public ResultInfo resultInfo;

			public AnswerWorkspaces workspaces;

			public SemaphoreSlim semaphoreSlim;

			/// <summary>
			/// Only the host-name source is cancelled. That is enough, because the context's token
			/// is the linked one.
			/// </summary>
			public void Cancel()
			{
				if( cancellationByHostName != null )
				{
					Log.Write( "asite.workspaces: cancelling waitingWorkspacesResult" );
					cancellationByHostName.Cancel();
				}
			}

			/// <summary>
			/// The context's own token is linked with a host-name token and then replaced by the
			/// linked token. Cancelling either the original context or calling Cancel stops the
			/// request.
			/// </summary>
			public WorkspacesResult( string hostName )
			{
				this.hostName = hostName;
				context = ResourceGuard.App.NewContext( "RequestWorkspaces" );
				cancellationByHostName = new CancellationTokenSource();
				cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource( context.CancellationToken, cancellationByHostName.Token );
				context.CancellationToken = cancellationTokenSource.Token;
			}
		}


		public class AsiteUser : CDEBase.User
		{
			public int Id { get; set; }

			public override string type => "User";

			/// <summary>
			/// id is the decimal string of Id. login is always null; name and ToString both return
			/// Title.
			/// </summary>
			public override string id => Id.ToString();

			public string Title { get; set; }

			public override string name => Title;

			public override string login => null;

			public override string ToString() => Title;
		}



		/// <summary>
		/// Awaits the tuple-returning overload without capturing the context, then switches to the
		/// main thread if asked before invoking the callback. Exceptions from the callback are
		/// logged and swallowed; exceptions from the request itself propagate. A null answer
		/// discards the result.
		/// </summary>
		public async System.Threading.Tasks.Task RequestFileVersionsAsync( ralveto.Project project, string hostName, ShortId workspaceId, Id item_id, bool revertOrder, bool from_cache, Action<ralveto.Project,ResultInfo,AnswerItemVersions> answer, bool answerToMainThread = true )
		{
			var (prj, resInfo, itemVersions) = await this.RequestFileVersionsAsync( project, hostName, workspaceId, item_id, revertOrder, from_cache ).ConfigureAwait( false );
			if( answer != null )
			{
				if( answerToMainThread )
					await AsyncUtil.SwitchToMainThreadAwaiter();

				try
				{
					answer( prj, resInfo, itemVersions );
				}
				catch( Exception ex )
				{
					Log.WriteException( $"{nameof( RequestFileVersionsAsync )}.{nameof( answer )}", ex );
				}
			}
		}

		public class FileVersionShort : CDEBase.IVersionInfo
		{
			public string RevisionId { get; set; }

			public int ID { get; set; }

			public string VersionLabel => ID.ToString();

			/// <summary>
			/// No URL is available for a version; reading Url throws NotSupportedException.
			/// </summary>
			public string Url => throw new NotSupportedException();

			public AsiteUser CreatedBy { get; set; }

			public CDEBase.User User => CreatedBy;

			public DateTime CreatedAt { get; set; }

			public long Size { get; set; }

			public string FileName { get; set; }

			/// <summary>
			/// Maps RevNumber to ID and the last modifier and time to the creator fields; a null
			/// file gives null.
			/// </summary>
			internal static FileVersionShort CreateFromFile( File file )
			{
				if( file == null )
					return null;
				return new FileVersionShort()
				{
					ID = file.RevNumber,
					RevisionId = file.Revision_ID,
					Size = file.Length,
					CreatedBy = file.ModifiedBy,
					CreatedAt = file.TimeLastModified,
					FileName = file.Name,
				};
			}
		}


		public class AnswerItemVersions
		{
			internal string RawText { get; private set; }

			public IReadOnlyList<FileVersionShort> Versions { get; private set; }

			public AnswerItemVersions( string response, bool revertOrder )
			{
				var versionsInfo = Helpers.ParseHelpers.ParseAsiteResponceXML( response );

				// ConvertAll keeps the response order, and null entries become null versions;
				// revertOrder then reverses the list.
				Versions = Array.ConvertAll( versionsInfo.DocInfo_RevisionDetailsVO, it => FileVersionShort.CreateFromFile( it ) );
				if( revertOrder )
					Versions = new List<FileVersionShort>( Versions.Reverse() );

				RawText = response;
			}
		}
	}
}
