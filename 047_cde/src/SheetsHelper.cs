/*
 * Static helpers for sheet documents in the loaded project. They look sheets up by id, format and
 * order revision and CDE dates, and map points between sheet UV space and 3D scene space.
 * Sheet-to-scene goes from sheet UV to the viewport's rect (GetPortRectUV), then to port-local
 * units (GetPortMinMax_Units), then through the matrix from GetViewportMatrix. Scene-to-sheet
 * reverses that through the inverse matrix and rejects points outside depth limits from
 * CalculateViewportBounds. Static state is shared across calls: a set tracking pooled sheet lists
 * and a list of per-sheet-pair align offsets. The rest covers edit rights, mouse-to-sheet
 * conversion and detaching sheets from their CDE files through TaskUnlinkFromCDE.
 */
using System.Collections.Generic;
using System;
using ralveto;
using UnityEngine;

using aux;
using vim;
using ralveto.db;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine.Pool;
using JetBrains.Annotations;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Color = UnityEngine.Color;
using Plane = UnityEngine.Plane;
using Vector4 = UnityEngine.Vector4;

static public class SheetsHelper {
	/// <summary>
	/// Each list handed out by GetSheetsPooled is added here. Because it is a set, a list instance
	/// the pool returns again is counted once, so the count follows how many distinct lists have
	/// been handed out.
	/// </summary>
	static readonly private HashSet<List<Project.Sheet>> sheetListsCounter = new HashSet<List<Project.Sheet>>();
	/// <summary>
	/// Static flag so the overflow error in GetSheetsPooled is logged at most once per process.
	/// </summary>
	static private bool warned = false;

	/// <summary>
	/// Joins name and description with the delimiter, and leaves the description out when it is
	/// null or empty. For example, name "A-101", description "Plan" and delimeter " - " give "A-101
	/// - Plan".
	/// </summary>
	static public string GetFullName( this Project.Document doc, string delimeter ) {
		string text = doc.Name();
		string description = doc.GetDescription();
		if( !string.IsNullOrEmpty( description ) ) {
			text += delimeter + description;
		}
		return text;
	}


	public const float MaxZoomViewInPts = 200.0f;
	public const float DefaultViewInPts = 600;
	public const float FocusOnRectZoomFactor = 0.9f;
	public const int MaxFileOrFolderNameLength = 254;
	public const int MaxTagNameLength = 120;
	public const float ZoomForBigPins = 6f;
	public const string NONE_FILTER_FIXED_STRING = "Pending";
	/// <summary>
	/// Revisions on this branch type count as pending (not synced). IsCloudRevision,
	/// RevisionsCompare and GetRevisionUILabel all test against it.
	/// </summary>
	const ProjectBranchType PENDING_REVISON = ProjectBranchType.Local;
	/// <summary>
	/// Label shown in place of a revision number for a pending revision.
	/// </summary>
	const string PENDING_REVISON_UI = "-";
	/// <summary>
	/// Default upper and lower depth limits for a horizontal viewport with no range data.
	/// CalculateFiniteViewportBounds also uses them to fill in a missing limit.
	/// </summary>
	const double FLOOR_HEIGHT = 8.858267784118652;
	const double UNDER_FLOOR = -1.6404199600219727;
	/// <summary>
	/// Symmetric depth limit, plus or minus this value, for a non-horizontal viewport with no range
	/// data.
	/// </summary>
	const double THRESHOLD_DIST = 5.577427864074707;
	/// <summary>
	/// Tolerance added to both depth limits in Belongs2PortData, so a point lying exactly on a
	/// limit still passes.
	/// </summary>
	const double MIN_OFFSET = 0.01;
	/// <summary>
	/// Turns a wheel value into a fake drag distance in WheelStrategy. A value of 0.1 becomes a
	/// drag of (0, -50).
	/// </summary>
	const float wheelDragKf = 500f;
	public static Color SheetBackgroundColor = aux.TypeHelperShared.RGBAToColor(-437918209);

	/// <summary>
	/// False only for sheets whose cad_creator is Revit or Sketchup. Every other creator id,
	/// including unknown ones, gives true.
	/// </summary>
	public static bool IsSheetEvaluatedForPreciseViewports( this SSheet ssheet ) {
		return ssheet.cad_creator != (int)HostApp.Id.Revit && ssheet.cad_creator != (int)HostApp.Id.Sketchup;
	}

	#region spacial size and udt

	/// <summary>
	/// Scales the tile image's pixel size by 0.75, so 800 x 600 gives (600, 450).
	/// </summary>
	[MethodImpl( MethodImplOptions.AggressiveInlining )]
	public static Vector2 GetExtents( this TiledImage ti ) =>
		new Vector2( ti.width, ti.height ) * 0.75f;

	#endregion

	/// <summary>
	/// Height divided by width, so a 200 x 100 rect gives 0.5. A zero width gives infinity or NaN
	/// under float division instead of throwing.
	/// </summary>
	[MethodImpl( MethodImplOptions.AggressiveInlining )]
	static public float GetAspect( this Rect rect ) =>
		rect.size.y / rect.size.x;

	/// <summary>
	/// The returned PooledObject owns the list, and the caller must dispose it (typically with
	/// using) to give the list back. The list is left empty when no project is loaded.
	/// </summary>
	public static PooledObject<List<Project.Sheet>> GetSheetsPooled( out List<Project.Sheet> sheets ) {
		PooledObject<List<Project.Sheet>> res = CollectionPool< List<Project.Sheet>, Project.Sheet >.Get( out sheets );

		// Makes sure the list starts empty before the project fills it.
		sheets.Clear();
		LoadedProject.Instance?.GetListSheets( sheets );

		sheetListsCounter.Add( sheets );
		// More than five distinct lists means lists are being taken without being returned. The
		// error is logged once.
		if ( !warned && sheetListsCounter.Count > 5 ) {
			warned = true;
			Debug.LogError( $"Exception: pooled sheet lists exceeded {sheetListsCounter.Count}, something is not releasing the lists or they are used within for/foreach statement which is also not correct" );
		}

		return res;
	}
	/// <summary>
	/// Allocates a fresh list that the caller owns. It is not pooled or tracked, so it can be kept
	/// or changed freely.
	/// </summary>
	public static List<Project.Sheet> GetSheetsNewList() {
		List<Project.Sheet> sheets = new List<Project.Sheet>();
		LoadedProject.Instance?.GetListSheets( sheets );
		return sheets;
	}
	

	#region viewports sort.
	/// <summary>
	/// An ordered pair of sheet UUIDs with an offset. The order matters: GetAlignOffsetPoints
	/// negates the offset when asked in the reverse order.
	/// </summary>
	readonly struct Sheet2SheetOffset {
		public readonly string UUID1;
		public readonly string UUID2;
		public readonly Vector2 offsetPoints;
		public Sheet2SheetOffset( string UUID1, string UUID2, Vector2 offsetPoints ) {
			this.UUID1 = UUID1; this.UUID2 = UUID2; this.offsetPoints = offsetPoints;
		}
	}

	/// <summary>
	/// At most one entry per unordered pair, because SetAlignOffsetPoints replaces a match in
	/// either order. Lookups are linear.
	/// </summary>
	static List<Sheet2SheetOffset> sheet2SheetOffsetPoints = new List<Sheet2SheetOffset>();
	/// <summary>
	/// Null ids are ignored. If the pair already exists in either order, it is overwritten with the
	/// new order and offset. For example, after storing (B,A,(1,0)), calling Set(A,B,(2,3)) leaves
	/// a single entry (A,B,(2,3)).
	/// </summary>
	public static void SetAlignOffsetPoints( string UUID1, string UUID2, Vector2 offsetPoints ) {
		if ( UUID1 is null || UUID2 is null ) {
			return;
		}
		Sheet2SheetOffset sheet2SheetOffset = new Sheet2SheetOffset( UUID1, UUID2, offsetPoints );
		int index = sheet2SheetOffsetPoints.FindIndex( s => s.UUID1 == UUID1 && s.UUID2 == UUID2 );
		if ( index < 0 ) {/*swap pos if pair was reversed*/
			index = sheet2SheetOffsetPoints.FindIndex( s => s.UUID2 == UUID1 && s.UUID1 == UUID2 );
		}
		if ( index >= 0 ) {
			sheet2SheetOffsetPoints[ index ] = sheet2SheetOffset;
		} else {
			sheet2SheetOffsetPoints.Add( sheet2SheetOffset );
		}
	}
	/// <summary>
	/// A direct match returns the stored offset, a reversed match returns it negated, and no match
	/// returns zero. For example, with (A,B,(3,-2)) stored, Get(B,A) returns (-3,2).
	/// </summary>
	public static Vector2 GetAlignOffsetPoints( string UUID1, string UUID2 ) {
		int multiplayer = 1;
		int index = sheet2SheetOffsetPoints.FindIndex( s => s.UUID1 == UUID1 && s.UUID2 == UUID2 );
		if ( index < 0 ) {/*swap pos if pair was reversed*/
			index = sheet2SheetOffsetPoints.FindIndex( s => s.UUID2 == UUID1 && s.UUID1 == UUID2 );
			if ( index >= 0 ) {
				multiplayer = -1;
			}
		}
		if ( index >= 0 ) {
			return sheet2SheetOffsetPoints[ index ].offsetPoints * multiplayer;
		} else {
			return Vector2.zero;
		}
	}
	#endregion

	
	/// <summary>
	/// Looks up by the marker's UUID first and falls back to its Guid.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Project.Sheet GetSheetDoc(Marker.Sheet sheetStruct)
	{
		return GetSheetDoc(sheetStruct.UUID, sheetStruct.Guid);
	}
	
	/// <summary>
	/// Passes the same id as both keys. GetSheetDoc skips the second lookup when guid equals UUID,
	/// so this is one GetSheet call.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Project.Sheet GetSheetDocByUnknownId( string id ) => GetSheetDoc( id, id );

	/// <summary>
	/// Returns null when no project is loaded. Otherwise it tries UUID, then guid only if guid is
	/// non-empty and different, and returns null when both miss.
	/// </summary>
	public static Project.Sheet GetSheetDoc( string UUID, string guid ) {
		var project = LoadedProject.Instance;
		if ( project == null ) {
			return null;
		}

		Project.Sheet doc = null;


		if ( doc == null && !string.IsNullOrEmpty( UUID ) ) {
			doc = project.GetSheet( UUID );
		}
		if ( doc == null && !string.IsNullOrEmpty( guid ) && guid != UUID ) {
			doc = project.GetSheet( guid );
		}

		return doc;
	}

	#region date and revision helpers

	/// <summary>
	/// Converts to local time, then formats as abbreviated month, day and year ("MMM d, yyyy"). The
	/// month name comes from fixedCulture, so it does not follow the user's locale.
	/// </summary>
	public static string GetDateStringFixedCulture( DateTime date ) {
		var localDate = date.ToLocalTime();
		var month = localDate.ToString( "MMM", fixedCulture );

		return string.Format( "{0} {1}, {2}", month, localDate.Day, localDate.Year );
	}

	/// <summary>
	/// A fixed en-US culture keeps month abbreviations the same on every machine.
	/// </summary>
	static CultureInfo fixedCulture = new CultureInfo("en-US");

    /// <summary>
    /// Holds both date sources for a sheet: the optional sync date of the current cloud revision
    /// (UTC) and the optional CDE date record. GetCompleteDateInfoViewData turns it into display
    /// data.
    /// </summary>
    public struct CompleteDateInfo {
        public DateTime? dateEvvirelSync_Utc;
        public SheetCDEDate.Date? cdeData;
    }

    /// <summary>
    /// The sort order used by CompareByDateInfo differs from the declaration order here.
    /// </summary>
    public enum CompleteDateInfoType {
        Text, Offline, Error, DateTime, Loading
    }

    /// <summary>
    /// The sync date is present only when the current revision is a cloud revision. The CDE date
    /// comes from the SheetCDEDate loader singleton and may be null.
    /// </summary>
    public static CompleteDateInfo GetCompleteDateInfo_UTC(Project.Sheet document) {
        DateTime? syncDate = IsLastRevisionSynced_UTC(document);

        SheetCDEDate.Date? cdeDate = aux.LSingleton<SheetCDEDate.Loader>.Instance.GetCdeDate_UTC(document);

        return new CompleteDateInfo() {
            dateEvvirelSync_Utc = syncDate,
            cdeData = cdeDate,
        };
    }

    /// <summary>
    /// Function is used to sort columns and represent UI correctly. Each date in sheet document should be handled 
    /// before using it on UI. It is implemented as a tuple instead of classes to reduce garbage collector anoyance.
    /// </summary>
    public static (CompleteDateInfoType type, DateTime dtInfo, string dtViewString, string errString) GetCompleteDateInfoViewData(CompleteDateInfo dateInfo) {
        // Cases are checked in this order. With no sync date the result is Text "Pending",
        // whatever the CDE data holds. With a CDE modified date, that date wins. With a CDE record
        // but no date, the CDE status decides. With no CDE record, the sync date is used.
        var type = CompleteDateInfoType.Text;
        var dt = DateTime.MinValue;
        string dtString = string.Empty;
        string errorString = string.Empty;

        if(dateInfo.dateEvvirelSync_Utc == null) {
            dtString = UserText.Pending;
            type = CompleteDateInfoType.Text;
        } else {
            if(dateInfo.cdeData is SheetCDEDate.Date cdeDate) 
            {
                if(cdeDate.dateCdeModified is DateTime cdeDT) {
                    dt = cdeDT;
                    dtString = dt.GetDateString_ToLocal();
                    type = CompleteDateInfoType.DateTime;
                    return (type, dt, dtString, errorString);
                }
                // Reached only when a CDE record exists without a modified date. dt stays
                // DateTime.MinValue in every branch below.
                switch (cdeDate.otherCdeStatus) {
                    case SheetCDEDate.OtherDateStatus.IS_LOADING:
                        type = CompleteDateInfoType.Loading; return (type, dt, dtString, errorString);
                    case SheetCDEDate.OtherDateStatus.OFFLINE:
                        type = CompleteDateInfoType.Offline; return (type, dt, dtString, errorString);
                    case SheetCDEDate.OtherDateStatus.ERROR:
                        errorString = cdeDate.errorString ?? string.Empty;
                        type = CompleteDateInfoType.Error; return (type, dt, dtString, errorString);
                    // Any other status gives empty Text, which sorts among the Text entries in
                    // CompareByDateInfo.
                    default: 
                        dtString = string.Empty;
                        type = CompleteDateInfoType.Text;
                        return (type, dt, dtString, errorString);
                }
            } 

            // With no CDE record, the revision's own sync date is shown.
            dt = dateInfo.dateEvvirelSync_Utc.Value;
            dtString = dt.GetDateString_ToLocal();
            type = CompleteDateInfoType.DateTime;
        }

        return (type, dt, dtString, errorString);
    }

    /// <summary>
    /// Suitable as a Comparison for List.Sort. It ranks types first: DateTime, then Text, Loading,
    /// Error, Offline. Within the same type, DateTime values sort ascending by date and Text values
    /// by natural string order. For example, a "Pending" Text entry sorts after any dated entry.
    /// </summary>
    public static int CompareByDateInfo(CompleteDateInfo left, CompleteDateInfo right) {
        int compareByType(CompleteDateInfoType leftType, CompleteDateInfoType rightType) {
            return getTypeOrder(leftType).CompareTo(getTypeOrder(rightType));
        }
        int getTypeOrder(CompleteDateInfoType type) {
            return type switch {
                CompleteDateInfoType.DateTime   => 0,
                CompleteDateInfoType.Text       => 1,
                CompleteDateInfoType.Loading    => 2,
                CompleteDateInfoType.Error      => 3,
                CompleteDateInfoType.Offline    => 4,
                _                               => 5
            };
        }

        var leftViewData = GetCompleteDateInfoViewData(left);
        var rightViewData = GetCompleteDateInfoViewData(right);

        int comparison = compareByType(leftViewData.type, rightViewData.type);
        if (comparison != 0)
            return comparison;

        if (leftViewData.type == CompleteDateInfoType.DateTime)
            return leftViewData.dtInfo.CompareTo(rightViewData.dtInfo);
        if (leftViewData.type == CompleteDateInfoType.Text)
            return NaturalOrderComparer.Instance.Compare(leftViewData.dtViewString, rightViewData.dtViewString);

        // Two Loading, Error or Offline entries compare equal (0).
        return comparison;
    }

    /// <summary>
    /// Same thing as <see cref="GetLastBodySyncDateString_LocalOrEmpty(Project.Sheet)"/> except returns
    /// <see cref="UserText.None"/> if date string would be empty (no date).
    /// </summary>
    /// <param name="sheet"></param>
    /// <returns></returns>
    public static string GetLastBodySyncDateString_Local(Project.Sheet sheet) {
		string dtString = GetLastBodySyncDateString_LocalOrEmpty(sheet);

		if(dtString.IsNullOrEmpty()) {
			dtString = UserText.None;
		}

		return dtString;
	}

	/// <summary>
	/// Returns date string of last body revision synced with CDE in local time zone. If date is not valid, empty string is returned.
	/// To get non-empty string use <see cref="GetLastBodySyncDateString_Local(Project.Sheet)"/>
	/// </summary>
	public static string GetLastBodySyncDateString_LocalOrEmpty(Project.Sheet sheet) {
		// The body sync date is null both when no body revision is a cloud revision and when sheet
		// is null.
		DateTime? dt = GetLastBodySynDate_UTC(sheet);
		if( !dt.HasValue ) return string.Empty;  // no cde date

		return dt.Value.GetDateString_ToLocal();
	}

	/// <summary>
	/// Shows "Pending" when the current revision is missing or not a cloud revision. Otherwise it
	/// shows the local-time date string of that revision.
	/// </summary>
	public static string GetsLastRevisionDateString_Local(Project.Sheet sheet) {
		DateTime? dt = IsLastRevisionSynced_UTC( sheet );

		if( dt == null ) 
			return UserText.Pending;

		return dt.Value.GetDateString_ToLocal();
	}

	/// <summary>
	/// Returns date in UTC format for last synced with CDE.
	/// </summary>
	public static DateTime? IsLastRevisionSynced_UTC( Project.Sheet sheet ) {
		// A null sheet logs an error and yields null instead of throwing.
		if ( sheet == null ) {
			Debug.LogError("Exception: IsLastRevisionSynced" );
			return null;
		}

		// A null current revision also yields null, because the cloud check runs only after the
		// null test.
		var rev = sheet.Revision();
		if( rev != null && IsCloudRevision( rev ) ) {
			return rev.created.ConvertUnspecifiedUtc_To_Utc();
		}

		return null;
	}

	/// <summary>
	/// Returns date in UTC format for last synced body with CDE.
	/// </summary>
	public static DateTime? GetLastBodySynDate_UTC( this Project.Sheet sheet ) {
		// The whole chain is null-safe: a null sheet or a null revision list makes the method
		// return null.
		var bodyRevs        = sheet?.Revisions( DocumentContentType.body );
		// Sorting by created time ascending lets FindLast pick the newest cloud body revision. The
		// sort reorders the list returned by Revisions.
		bodyRevs?.Sort( ( ProjectRev a, ProjectRev b ) => a.created.CompareTo( b.created ) );
		var evvirelBodySync = bodyRevs?.FindLast(IsCloudRevision);

		if ( evvirelBodySync != null ) {
			return evvirelBodySync.created.ConvertUnspecifiedUtc_To_Utc();
		}

		return null;
	}

	#endregion

	/// <summary>
	/// Returns the same wrapper when the requested revision is already current. Otherwise it
	/// returns the document produced by SelectRevision.
	/// </summary>
	public static NN<Project.Sheet> GetSheetByRevision( NN<Project.Sheet> sheetDoc, NN<ProjectRev> dbRevision ) {
		if( sheetDoc.nn.Revision().uuid == dbRevision.nn.uuid ) {
			return sheetDoc;
		} else {
			return NN<Project.Sheet>.TryCreate( sheetDoc.nn.SelectRevision( dbRevision.nn ) as Project.Sheet ).Value;
		}
	}

	/// <summary>
	/// Restores the revision, then keeps the folder part of the path from before the restore. Only
	/// the last path element, the name, is taken from the restored state. For example, before
	/// [Root, Plans, A-101] and after restore [Trash, A-102] give [Root, Plans, A-102]. Both paths
	/// must be non-empty, or Last and RemoveAt throw.
	/// </summary>
	public static void MakeCurrent( Project.Sheet sheetDoc, ProjectRev rev ) {
		if ( rev == null || sheetDoc == null ) {
			return;
		}

		Statistics.AddStat( StatActionType.SheetChangeRevision );

        // Copied before RestoreRevision, which can rewrite sheetDoc.path.
        var path0 = new List<string>(sheetDoc.path);
        sheetDoc.RestoreRevision(rev);

        //special hack for project converter
        //we know real original path of the document
        //and we need to show it in properties
        //instead of (Root) or (Trash)
		var nm = sheetDoc.path.Last();
        sheetDoc.path.Clear();
        path0.RemoveAt(path0.Count-1);
        sheetDoc.path.AddRange(path0);
        sheetDoc.path.Add(nm);

        sheetDoc.SaveChanges();
	}

	/// <summary>
	/// A null revision counts as cloud (true). Any branch type other than the pending one is cloud.
	/// </summary>
	public static bool IsCloudRevision(ProjectRev rev) {
		if ( rev == null ) {
			return true;
		}

		return rev.branch_type != SheetsHelper.PENDING_REVISON;
	}

	/// <summary>
	/// Cloud revision numbers are shown 1-based, so number 0 shows "1". Pending revisions show "-".
	/// </summary>
	public static string GetRevisionUILabel(NN<ProjectRev> revData) {
		if( !SheetsHelper.IsCloudRevision( revData.nn ) ) {
			return SheetsHelper.PENDING_REVISON_UI;
		} else {
			return ( revData.nn.number + 1 ).ToString();
		}
	}
	/// <summary>
	/// Treats the point as the rect's center. Center (10,10) with size (4,2) gives x=8, y=9, w=4,
	/// h=2.
	/// </summary>
	public static Rect CreateRect( Vector2 center, Vector2 size ) {
		return new Rect( center - 0.5f * size, size );
	}
	/// <summary>
	/// A pending revision sorts before any cloud revision. Otherwise revisions sort by descending
	/// number, so numbers 1, 3 and a pending one sort as pending, 3, 1. Null arguments throw.
	/// </summary>
	public static int RevisionsCompare( ProjectRev a, ProjectRev b ) {
		if( a.branch_type == SheetsHelper.PENDING_REVISON && b.branch_type != SheetsHelper.PENDING_REVISON ) {
			return -1;
		}
		if( b.branch_type == SheetsHelper.PENDING_REVISON && a.branch_type != SheetsHelper.PENDING_REVISON ) {
			return +1;
		}

		return b.number.CompareTo( a.number );
	}
	/// <summary>
	/// Return true is current revision has unsaved changes.
	/// </summary>
	public static bool HasLocalChanges( Project.Sheet sheet ) {
		// A missing current revision also counts as having local changes.
		ProjectRev rev = sheet.Revision();
		return rev == null || !IsCloudRevision(rev);
	}

	public static bool SheetHasOverlays( this Project.Sheet sheetDoc ) {
		return sheetDoc != null && sheetDoc.GetOverlayViewports().Any();
	}

	/// <summary>
	/// True when the sheet has an overlay viewport or a non-empty list of user viewports. A null
	/// sheet or missing data gives false.
	/// </summary>
	public static bool SheetHasViewportsOrCustomViewports( Project.Sheet sheetDoc ) {
		if( SheetHasOverlays( sheetDoc ) ) {
			return true;
		}

		return sheetDoc?.sheet?.userViewports is List<SUserViewPort> customViewports && customViewports.Count > 0;
	}

	/// <summary>
	/// Unlike GetSheetDoc, there is no guid fallback. It returns null when there is no project or
	/// UUID is null.
	/// </summary>
	public static Project.Sheet GetSheetDocByUUID(string UUID)
	{
		var project = LoadedProject.Instance;

		if (project == null || UUID == null)
		{
			return null;
		}

		return project.GetSheet(UUID);
	}

	public static Page GetPage( Project.Sheet sheetDoc ) {
		return new Page( sheetDoc.PageNumber, sheetDoc.Rotation );
	}

	/// <summary>
	/// After this, the sheet-to-scene and scene-to-sheet methods that require sheet.outline return
	/// empty lists, false or null for this sheet.
	/// </summary>
	public static void Nullify3dViewports(this SSheet ssheet)
	{
		ssheet.outline = null;
		ssheet.viewPorts = null;
		ssheet.titleBlocksExtents = null;
	}

	/// <summary>
	/// Linear search returning the first viewport with a matching Id. Returns null for a null
	/// sheet, an empty id or no viewports.
	/// </summary>
	[MethodImpl( MethodImplOptions.AggressiveInlining )]
	public static SViewPort GetViewPort(this SSheet sheet, string portId) {
		if( sheet == null || string.IsNullOrEmpty( portId ) ) {
			return null;
		}

		if ( sheet.viewPorts == null || sheet.viewPorts.Count == 0 ) {
			return null;
		}

		for ( int i = 0; i < sheet.viewPorts.Count; ++i ) {
			SViewPort port = sheet.viewPorts[i];
			if ( port.Id == portId ) {
				return port;
			}
		}

		return null;
	}

	
	/// <summary>
	/// Normalizes the port's box against the title-block bounding box. For example, a bbox from
	/// (0,0) to (100,50) and a port from (10,5) to (60,30) give Rect(0.1, 0.1, 0.5, 0.5).
	/// </summary>
	private static Rect GetFixedPortRectUV(SViewPort port, BoundingBox2 titleBlocksBbox) {
		var titleBlockSize = new Vector2((float)(titleBlocksBbox.maxPt.x - titleBlocksBbox.minPt.x), (float)(titleBlocksBbox.maxPt.y - titleBlocksBbox.minPt.y));
		
		return new Rect(
			(port.boxMin.x - (float)titleBlocksBbox.minPt.x) / titleBlockSize.x,
			(port.boxMin.y - (float)titleBlocksBbox.minPt.y) / titleBlockSize.y,
			(port.boxMax.x - port.boxMin.x) / titleBlockSize.x,
			(port.boxMax.y - port.boxMin.y) / titleBlockSize.y
		);
		
	}
	/// <summary>
	/// Starts from the outline-relative rect, then rescales one axis by k, the outline aspect
	/// divided by the actual aspect. For example, an outline of 200x100 (2) against actual extents
	/// of 100x100 (1) gives k=2, doubling x and width. When the outline is narrower, y and height
	/// are divided by k instead.
	/// </summary>
	[System.Obsolete]
	public static Rect GetFixedPortRectUV_Deprecated(SSheet sheet, SViewPort port, vim.Vector2 actualExtents)
	{
		var rect = GetPortRectUVIgnoreDocExtents( sheet, port );

		var sheetSize = GetSheetSize( sheet );

		var fixExtent = actualExtents.x / actualExtents.y;
		var initExt = sheetSize.x / sheetSize.y;
		var k = initExt / fixExtent;

		if( initExt > fixExtent ) {
			rect.x *= k;
			rect.width *= k;
		} else {
			rect.y /= k;
			rect.height /= k;
		}
		return rect;
	}

	/// <summary>
	/// An odd Rotation value swaps width and height. An even value returns the extents unchanged.
	/// </summary>
	public static Vector2 GetRotatedExtent(this VectorDocumentPageDesc pageDesc, Project.Sheet sheetDoc)
	{
		if ((sheetDoc.Rotation & 1) == 1)
		{
			return new Vector2(pageDesc.Extents.y, pageDesc.Extents.x);
		}

		return pageDesc.Extents;
	}

	/// <summary>
	/// The result of mapping one sheet point into one viewport: the port, the point's UV inside it
	/// (0..1 when bounds are checked), the scene position, and the view normal and up taken from
	/// the port matrix.
	/// </summary>
	public class Transfrom2SceneData {
	    public SViewPort     port;
	    public Vector2      portUV;
		public Vector3    scenePos;
		public Vector3  portNormal;
		public Vector3      portUp;

		public string portId => port.Id;

		public Transfrom2SceneData( SViewPort port, Vector2 portUV, Vector3 scenePos, Vector3 portNormal, Vector3 portUp ) {
			this.port = port;
			this.portUV = portUV;
			this.scenePos = scenePos;
			this.portNormal = portNormal;
			this.portUp = portUp;
		}
	}

	/// <summary>
	/// Collects a hit from every overlay viewport containing pos, so overlapping ports give several
	/// entries. Returns an empty list when the sheet has no outline.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static List<Transfrom2SceneData> TransformSheetPosition2Scene(Project.Sheet sheetDoc, Vector2 pos)
	{
		List<Transfrom2SceneData> lvec = new List<Transfrom2SceneData>();

		var sheet = sheetDoc.sheet;

		if (sheet?.outline == null)
			return lvec;

		foreach (SViewPort port in sheetDoc.GetOverlayViewports()) {
			var data = TransformSheetPosition2Scene(sheetDoc, sheet, port, pos, ignorePortBounds: false);
			if(data != null) {
				lvec.Add(data);
			}
		}

		return lvec;
	}

	/// <summary>
	/// Stops at the first overlay viewport, in GetOverlayViewports order, that contains pos.
	/// </summary>
	public static bool TransformSheetPosition2Scene(Project.Sheet sheetDoc, Vector2 pos, out Transfrom2SceneData data) {
		data = null;
		var sheet = sheetDoc?.sheet;

		if ( sheet?.outline == null )
			return false;
		
		foreach ( SViewPort port in sheetDoc.GetOverlayViewports() ) {
			data = TransformSheetPosition2Scene( sheetDoc, sheet, port, pos, ignorePortBounds: false );
			if ( data != null ) {
				return true;
			}
		}
		
		return false;
	}

	/// <summary>
	/// With ignorePortBounds set, every overlay viewport yields an entry, holding UVs extrapolated
	/// outside 0..1.
	/// </summary>
	public static List<Transfrom2SceneData> TransformSheetPosition2SceneList(Project.Sheet sheetDoc, Vector2 pos, bool ignorePortBounds) {
		List<Transfrom2SceneData> lvec = new List<Transfrom2SceneData>();

		var sheet = sheetDoc?.sheet;
		if ( sheet == null || sheet.outline == null )
			return lvec;

		foreach ( SViewPort port in sheetDoc.GetOverlayViewports() ) {
			Transfrom2SceneData data = TransformSheetPosition2Scene( sheetDoc, sheet, port, pos, ignorePortBounds );
			if ( data != null ) {
				lvec.Add( data );
			}
		}

		return lvec;
	}

	/// <summary>
	/// Maps into the given port only. Returns false when the sheet or its outline is missing, or
	/// when pos lies outside the port and bounds are checked.
	/// </summary>
	public static bool TransformSheetPosition2Scene( Project.Sheet sheetDoc, [NotNull]SViewPort port, Vector2 pos, out Transfrom2SceneData data, bool ignorePortBounds = false ) {
		data = null;
		var sheet = sheetDoc?.sheet;
		if ( sheet == null || sheet.outline == null )
			return false;

		data = TransformSheetPosition2Scene( sheetDoc, sheet, port, pos, ignorePortBounds );
		if ( data != null ) {
			return true;
		}

		return false;
	}

	/// <summary>
	/// pos is in sheet UV. It is first made relative to the port's rect, then sent through one
	/// matrix that is built once and shared by ref for position, normal and up.
	/// </summary>
	[MethodImpl( MethodImplOptions.AggressiveInlining )]
	private static Transfrom2SceneData TransformSheetPosition2Scene( Project.Sheet sheetDoc, SSheet sheet, SViewPort port, in Vector2 pos, bool ignorePortBounds ) {
		Rect portUV = GetPortRectUV( sheet, port );
		if ( !ignorePortBounds && !portUV.Contains( pos ) ) {
			return null;
		}

		// Example: a port rect of (0.2, 0.1, 0.5, 0.4) and pos (0.45, 0.3) give portPos (0.5,
		// 0.5).
		Vector2 portPos = new Vector2( ( pos.x - portUV.x ) / portUV.width, ( pos.y - portUV.y ) / portUV.height );

		var viewportMatrix = SheetsHelper.GetViewportMatrix( sheetDoc, port );
		Vector3 scenePos = SheetsHelper.TransformPortPos2Scene( sheetDoc, port, portPos, ref viewportMatrix );
		Vector3 normal = SheetsHelper.GetPortViewDir(ref viewportMatrix);
		Vector3 portUp = SheetsHelper.GetPortUp( ref viewportMatrix );
		var data = new Transfrom2SceneData( port, portPos, scenePos, normal, portUp );

		return data;
	}
	

	/// <summary>
	/// The raw min and max multiplied by the viewport scale. For example, raw (-1,-1) to (5,3) at
	/// scale 100 gives (-100,-100) to (500,300).
	/// </summary>
	public static void GetPortMinMax_Units( SViewPort port, out Vector2 Vmin, out Vector2 Vmax ) {
		GetPortMinMax_Raw( port, out Vmin, out Vmax );

		float scale = SheetsHelper.GetViewportScale(port);
		Vmin *= scale;
		Vmax *= scale;
	}

	/// <summary>
	/// The center comes from the crop box's x and z, and the size from the sheet box. For example,
	/// a crop center of (2,1) with a box size of (6,4) gives (-1,-1) to (5,3).
	/// </summary>
	public static void GetPortMinMax_Raw( SViewPort port, out Vector2 Vmin, out Vector2 Vmax ) {
		Vector2 center = GetCropBoxOutlineCenter_Raw( port );
		Vector2 arm = 0.5f * GetViewportSize_Raw(port);

		Vmin = center - arm;
		Vmax = center + arm;
	}

	public static Vector2 GetViewportSize_Units( SViewPort port ) {
		return GetViewportScale( port ) * GetViewportSize_Raw( port );
	}
	
	/// <summary>
	/// Size of the port's box on the sheet, from boxMin and boxMax x and y.
	/// </summary>
	public static Vector2 GetViewportSize_Raw( SViewPort port ) {
		return new Vector2(port.boxMax.x - port.boxMin.x, port.boxMax.y - port.boxMin.y);
	}

	static Vector2 GetCropBoxOutlineCenter_Units( SViewPort port ) {
		return GetViewportScale( port ) * GetCropBoxOutlineCenter_Raw( port );
	}

	/// <summary>
	/// Uses x and z of the crop box because the port's plane is local XZ. y is ignored.
	/// </summary>
	static Vector2 GetCropBoxOutlineCenter_Raw( SViewPort port ) {
		BoundingBoxXYZ cropBox = port.cropBox;
		return 0.5f * new Vector2( (float)cropBox.minPt.x + (float)cropBox.maxPt.x, (float)cropBox.minPt.z + (float)cropBox.maxPt.z );
	}

	/// <summary>
	/// A zero cropBoxScale is treated as 100.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static float GetViewportScale(SViewPort port)
	{
		return port.cropBoxScale != 0 ? port.cropBoxScale : 100f;
	}

	/// <summary>
	/// Falls back to (1,1) without an outline, so callers that divide by the size never divide by
	/// zero.
	/// </summary>
	public static Vector2 GetSheetSize( SSheet sheet ) {
		if(sheet.outline == null) {
			return Vector2.one;
		}

		BoundingBox2 bbox = sheet.outline;
		return new Vector2( (float)( bbox.maxPt.x - bbox.minPt.x ), (float)( bbox.maxPt.y - bbox.minPt.y ) );
	}

	public static Rect GetPortRectUV( SSheet sheet, SViewPort port ) {
		if( sheet.titleBlocksExtents != null ) {
			//If TitleBlock existing - it represents actual Bbox for elements under it (so tglBlock is N, VP rect represent whole bbox of titleblocks = 0..1)
			return GetFixedPortRectUV( port, sheet.titleBlocksExtents);
        } else {
			//Or we can assume boxMin..boxMax are already related to whole document (thanks to outline - it incorporates document bbox itself).
			return GetPortRectUVIgnoreDocExtents( sheet, port );
		}
	}

	/// <summary>
	/// With no outline, the port covers the whole sheet, (0,0,1,1). Otherwise the box is normalized
	/// against the outline like GetFixedPortRectUV.
	/// </summary>
	static private Rect GetPortRectUVIgnoreDocExtents( SSheet sheet, SViewPort port ) {
		if ( sheet?.outline == null ) {
            return new Rect(0, 0, 1, 1);
        }
		BoundingBox2 bbox = sheet.outline;
		Vector2 sheetSize = SheetsHelper.GetSheetSize( sheet );
		return new Rect( ( port.boxMin.x - (float)bbox.minPt.x ) / sheetSize.x, ( port.boxMin.y - (float)bbox.minPt.y ) / sheetSize.y,
			( port.boxMax.x - port.boxMin.x ) / sheetSize.x, ( port.boxMax.y - port.boxMin.y ) / sheetSize.y );
	}


	
	public static Plane GetSheetPlane( Project.Sheet sheetDoc, SViewPort port) {
		Matrix4x4 viewportMatrix = GetViewportMatrix( sheetDoc, port );
		return SheetsHelper.GetSheetPlane( ref viewportMatrix );
	}

	public static Vector3 GetSheetCenter( Project.Sheet sheetDoc, SViewPort port ) {
		Matrix4x4 viewportMatrix = GetViewportMatrix( sheetDoc, port );
		return GetSheetCenter( sheetDoc, port, ref viewportMatrix );
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void GetSheetPlaneExtended(Project.Sheet sheetDoc, SViewPort port, out Plane plane, out Vector3 centerPos) {
		Matrix4x4 viewportMatrix = GetViewportMatrix( sheetDoc, port );
		plane = GetSheetPlane( ref viewportMatrix );
		centerPos = GetSheetCenter(sheetDoc, port, ref viewportMatrix);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector3 TransformPortPos2Scene(Project.Sheet sheetDoc, SViewPort port, Vector2 portUV)
	{
		Matrix4x4 viewportMatrix = GetViewportMatrix( sheetDoc, port );
		return TransformPortPos2Scene(sheetDoc, port, portUV, ref viewportMatrix);
	}

	public static Vector3 GetPortViewDir( Project.Sheet sheetDoc, SViewPort port ) {
		Matrix4x4 viewportMatrix = GetViewportMatrix( sheetDoc, port );
		return GetPortViewDir(ref viewportMatrix);
	}

	/// <summary>
	/// The sheet center is the port-UV point (0.5, 0.5) mapped into the scene.
	/// </summary>
	static private Vector3 GetSheetCenter( Project.Sheet sheetDoc, SViewPort port, ref Matrix4x4 portMatrix ) {
		return TransformPortPos2Scene( sheetDoc, port, new Vector2( 0.5f, 0.5f ), ref portMatrix );
	}

	/// <summary>
	/// The plane passes through the matrix origin. Its normal is the negated view direction, that
	/// is column 1 of the matrix.
	/// </summary>
	[MethodImpl( MethodImplOptions.AggressiveInlining )]
	private static Plane GetSheetPlane( ref Matrix4x4 portMatrix ) {
		Vector3 pos = portMatrix.MultiplyPoint( Vector3.zero );

		return new Plane( -GetPortViewDir(ref portMatrix), pos );
	}

	/// <summary>
	/// Maps port UV to unit coordinates, negates both, places them in local XZ at y=0, then applies
	/// the matrix. For example, Vmin (-100,-100), Vmax (500,300) and UV (0.5,0.5) give local (-200,
	/// 0, -100). Belongs2PortData and ProjectOnViewport negate after the inverse transform, so the
	/// two directions match.
	/// </summary>
	public static Vector3 TransformPortPos2Scene(Project.Sheet sheetDoc, SViewPort port, Vector2 portUV, ref Matrix4x4 portMatrix)
	{
		SheetsHelper.GetPortMinMax_Units( port, out Vector2 Vmin, out Vector2 Vmax );

		var x = portUV.x * (Vmax.x - Vmin.x) + Vmin.x;
		var y = portUV.y * (Vmax.y - Vmin.y) + Vmin.y;
		x = -x;
		y = -y;

		var scenePos = new Vector3((float)x, 0, (float)y);

		scenePos = portMatrix.MultiplyPoint(scenePos);
		return scenePos;
	}

	/// <summary>
	/// View direction is the negated column 1 (the Y basis). The Vector4 is narrowed to Vector3,
	/// dropping w.
	/// </summary>
	[MethodImpl( MethodImplOptions.AggressiveInlining )]
	public static Vector3 GetPortViewDir(ref Matrix4x4 m)
	{
		return -m.GetColumn(1);
	}

	public static Vector3 GetPortUp(Project.Sheet sheetDoc, SViewPort port ) {
		Matrix4x4 viewportMatrix = GetViewportMatrix( sheetDoc, port );
		return GetPortUp(ref viewportMatrix);
	}

	/// <summary>
	/// Up is the negated column 2 (the Z basis).
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector3 GetPortUp(ref Matrix4x4 m)
	{
		return -m.GetColumn(2);
	}

	/// <summary>
	/// The matrix's translation, that is the scene position of port-local (0,0,0).
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector3 GetPortOrigin(Project.Sheet sheetDoc, SViewPort port)
	{
		return GetViewportMatrix(sheetDoc, port).MultiplyPoint(Vector3.zero);
	}
	#region Marker creation

	/// <summary>
	/// Places the transform at the port origin, looking along the port's view direction with the
	/// port's up.
	/// </summary>
	public static void SetTransformFromPort(Project.Sheet sheetDoc, SViewPort port, Transform tr)
	{
		Matrix4x4 portMatrix = GetViewportMatrix( sheetDoc, port );

		tr.position = portMatrix.MultiplyPoint(Vector3.zero);
		tr.rotation = Quaternion.LookRotation( GetPortViewDir(ref portMatrix), GetPortUp(ref portMatrix) );
	}

	/// <summary>
	/// Builds a new manual viewport so that the current camera view lands on the portUV area of the
	/// sheet. Horizontally, the sheet's right follows the camera's right projected onto the plane.
	/// The center is where the camera looks at the plane, and the scale comes from the camera's
	/// distance to that point.
	/// </summary>
	public static SViewPort EstimateSheetPortFromCurentView(Project.Sheet sheetDoc, Rect portUV, Rect outline, Plane plane) {
		var cameraTransform = UnityHelpersShared.CameraTransform;

		//upVector is the ray from sheet towards document.
		var upVector = - plane.normal;

		//Find vector parralel to the sheet across cameras left/right side. 
		var direction = ProjectOnPlane( in plane, cameraTransform.right ).normalized;
		
		//Fix direction for vertical sheets - simply preventing rotation of view.
		if( Mathf.Abs(direction.y) < 1e-06f && Mathf.Abs(upVector.y) > 0.9999f ) {
			// When the plane is horizontal and the direction has no vertical part, the direction
			// snaps to the nearest X or Z axis if that component is above 0.9. For example,
			// (0.95,0,0.31) becomes (1,0,0), (-0.2,0,-0.98) becomes (0,0,-1), and (0.7,0,0.7)
			// stays as it is.
			float fix = FocusOnRectZoomFactor; /// FocusOnRectZoomFactor helps with snapping to axis
			if( Mathf.Abs( direction.x ) > fix ) {
				//snap direction axis to X (that sounds weird, considering it goes like "z=z*Math.Sign(z);"
				//That helps eliminate direction both of X axis or -X axis with minimal rotation.
				direction = new Vector3( 1, 0, 0 ) * Mathf.Sign( direction.x );
			} else if( Mathf.Abs( direction.z ) > fix ) {
				direction = new Vector3( 0, 0, 1 ) * Mathf.Sign( direction.z );
			}
		}

		//Find a vector crossing two, that vector will be "top" of view over sheet.
		var directUp = Vector3.Cross( direction, plane.normal ).normalized;
		
		//Find centre of the camera on sheet
		float distance = plane.GetDistanceToPoint( cameraTransform.position );
		// Foot of the perpendicular from the camera onto the plane. It is the center used when no
		// ray hit is found.
		var intersection = cameraTransform.position - plane.normal * distance;
		var center = Vector3.zero;

		
		//Will be true if we succeed calculating center of screen at sheets plane and get non-default value.
		bool isIntersectionFound = false;
		float metersPerView = 100f;
		var camayRay = new Ray(cameraTransform.position, cameraTransform.forward);

		if ( plane.Raycast( camayRay, out float intersectionDist ) ) {
			// cos(60°) is 0.5. A camera height over ray length above 0.5 means the forward ray is
			// within 60° of the normal. For example, a height of 10 and a ray length of 15 give
			// 0.667, so the hit point is used.
			var fovThreshold = 60f;

			//If camera height & plane intersection distance is bigger than fov -> camera is aiming at the plane and center of camera is here
			bool isCamayNormal2plane = Mathf.Abs( distance / intersectionDist ) > Mathf.Cos( fovThreshold * Mathf.Deg2Rad );
			if ( isCamayNormal2plane ) {
				metersPerView = intersectionDist;
				center = camayRay.origin + intersectionDist * camayRay.direction;
				isIntersectionFound = true;
			} else {
				//No: camera is aiming horizontally to the plane, and we need to reference cameras forwardDirection.
				var cameraFwd = cameraTransform.forward;
				// For a grazing view, this ray leans 60° off the reversed normal along the
				// camera's projected forward, which bounds how far away the center can be.
				var vecCamFwd2plane = ProjectOnPlane(in plane, in cameraFwd).normalized;

				// dirNormal2Plane + (distance2plane * tan(hFOV/2) ) * horizontalVecOverPlane
				var vecCamForward2Sheet = Mathf.Tan( fovThreshold * Mathf.Deg2Rad ) * vecCamFwd2plane - plane.normal;

				var ray = new Ray( cameraTransform.position, vecCamForward2Sheet );

				if(plane.Raycast(ray, out float intersectionDistCamera2PlaneUp) ) {
					metersPerView = intersectionDistCamera2PlaneUp;
					center = ray.origin + intersectionDistCamera2PlaneUp * ray.direction;
					isIntersectionFound = true;
				} else {
					Debug.LogError( "MISTAKE" );
				}
			}
		}

		//if all other methods above has failed.
		if ( !isIntersectionFound ) {
			// Last fallback: the perpendicular foot and the absolute plane distance.
			metersPerView = Mathf.Abs( distance );
			center = intersection;
		}

		// The scale is then divided by the larger port dimension in outline units. For example, an
		// outline of 840x594 with a 0.5 x 0.5 port gives max(420, 297) = 420.
		metersPerView *= 1.6f;

		{//======Sorry for this, something is wrong in all scale calculations, and its hard to find any real logic/explanation to restore from scratch (6+ years old code).
		 //Here is extra code to adjust size of the viewport to not overflow sheet and make a little offset from sheet for better next placements:

			//Extents is a final size of sheet.
			float docMaxExtend = Mathf.Max( outline.width * portUV.width, outline.height * portUV.height );

			//Fixes big scale changes for small sheet sizes (A4), so zoom value will be smooth for any:
			metersPerView /= docMaxExtend;
		}


		// One full sheet UV step along the sheet's right (x) and up (y) in scene units.
		var xUVunit = metersPerView * outline.width * direction;
		var yUVunit = metersPerView * outline.height * directUp;

		// Chooses the origin so that the center of the portUV rect lands on the computed center.
		var s = center - (portUV.x * xUVunit + portUV.y * yUVunit) - 0.5f * (portUV.width * xUVunit + portUV.height * yUVunit);

		// upVector, which points from the sheet toward the document, becomes the forward axis, and
		// directUp becomes up.
		SetPortFromTransform( sheetDoc, s, direction, upVector, directUp, metersPerView, out SViewPort viewPort, outline, portUV);
		return viewPort;
	}

	/// <summary>
	/// Removes the component along the normal. Unity keeps Plane normals unit length, so one dot
	/// product is enough.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static private Vector3 ProjectOnPlane( in Plane plane, in Vector3 vector ) {
		return vector - plane.normal * Vector3.Dot( plane.normal, vector );
	}
	/// <summary>
	/// Converts portUV to outline units. The crop box uses the unshifted rect in XZ; the sheet box
	/// uses the rect shifted by the outline origin, in XY. For example, outline (10,20,800,600)
	/// with UV (0.25,0.5,0.5,0.25) scales to (200,300,400,150). cMin becomes (200,0,300) and cMax
	/// (600,0,450); boxMin becomes (210,320,0) and boxMax (610,470,0).
	/// </summary>
	public static void SetPortFromTransform( Project.Sheet sheetDoc, Vector3 origin, Vector3 right, Vector3 forward, Vector3 up, 
	float scale, out SViewPort port, Rect outline, Rect portUV ) {
		//This is actually debatable, but old formats used to be Point^2  for whole sheet size and UV 0..1 for single viewport
		portUV.width *= outline.width;	portUV.x *= outline.width;
		portUV.height *= outline.height; portUV.y *= outline.height;

		var cMin = new Vector3(portUV.xMin, 0, portUV.yMin);
		var cMax = new Vector3(portUV.xMax, 0, portUV.yMax);

		// The outline shift applies only to boxMin and boxMax. cMin and cMax were already taken.
		portUV.x += outline.x;
		portUV.y += outline.y;

		var boxMin = new Vector3(portUV.xMin, portUV.yMin, 0);
		var boxMax = new Vector3(portUV.xMax, portUV.yMax, 0);

		port = new SViewPort();
		port.creationType = SViewPort.CreationType.Manual;
		// "N" format gives 32 hex digits without hyphens.
		port.Id = Guid.NewGuid().ToString("N");

		//Scale multiplier: when scale equals 1000, it actually means: "display real size". (1000 == 1:1)

		port.cropBoxScale	= scale;; 
		port.boxMin = boxMin.ToVimVector3();
		port.boxMax = boxMax.ToVimVector3();

		//Crop box - AABB BBox3d in World Space (scene) of the origin of the sheet (plane)
		port.cropBox = new BoundingBoxXYZ();
		port.cropBox.minPt = cMin.ToVimVector3d();
		port.cropBox.maxPt = cMax.ToVimVector3d();

		// Placeholder transform; UpdateViewport replaces it at the end of this method.
		port.cropBox.transform = new Transform_d();

		//Re-pos (Staying on the same plane):
		//	vector Right on x
		//	vector Up on -z
		//	vector Dir on -y

		UpdateViewport( sheetDoc, port, -right, -forward, -up, origin);
	}

	#endregion

	#region 3D mapping to sheet.

	/// <summary>
	/// Result of testing a scene point against one viewport. dist is the absolute depth and decides
	/// the winner in GetClosestViewport. signedDist keeps which side of the sheet the point is on.
	/// </summary>
	public struct PortSort {
        public SViewPort viewport;
        public Vector2 portUV;
		public float dist;
		public float signedDist;
	}

	/// <summary>
	/// Tests all of the sheet's viewports, not only overlays, with port bounds enforced. Returns
	/// null without an outline or a hit.
	/// </summary>
	[CanBeNull]
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static SheetsHelper.PortSort? TransformScenePosition2Sheet(Project.Sheet sheetDoc, in Vector3 scenePos, bool ignoreDistanceToSheet = false) {
		if (sheetDoc?.sheet?.outline is null )
			return null;

		return GetClosestViewport( in scenePos, sheetDoc, sheetDoc.sheet?.viewPorts, ignoreDistanceToSheet, ignorePortBounds: false );
	}
	
	[MethodImpl( MethodImplOptions.AggressiveInlining )]
	public static bool TransformScenePosition2Sheet(Project.Sheet sheetDoc, in Vector3 scenePos, SViewPort desiredPort, 
	out Vector2 sheetPosUV, out SheetsHelper.PortSort portSort, bool ignoreDistanceToSheet = false, bool ignorePortMinMax = false) {

		// Wraps the single port in a pooled list so the list overload can be reused. The list goes
		// back to the pool when the using block ends.
		using ( CollectionPool< List< SViewPort >, SViewPort >.Get( out List<SViewPort> portList ) ) {
			portList.Add( desiredPort );
			return TransformScenePosition2Sheet( sheetDoc, scenePos, portList, out sheetPosUV, out portSort, ignoreDistanceToSheet, ignorePortMinMax );
		}		
	}
	[MethodImpl( MethodImplOptions.AggressiveInlining )]
	public static bool TransformScenePosition2Sheet(Project.Sheet sheetDoc, in Vector3 scenePos, out Vector2 sheetPosUV, out PortSort portSort, 
	bool ignoreDistanceToSheet = false, bool ignorePortBounds = false ) {
		// Searches every viewport of the sheet.
		return TransformScenePosition2Sheet( sheetDoc, scenePos, sheetDoc?.sheet?.viewPorts, out sheetPosUV, out portSort, ignoreDistanceToSheet, ignorePortBounds );
	}

	[MethodImpl( MethodImplOptions.AggressiveInlining )]
	public static bool TransformScenePosition2Sheet(Project.Sheet sheetDoc, in Vector3 scenePos, IReadOnlyList<SViewPort> desiredPorts, 
	out Vector2 sheetPosUV, out PortSort portSort, bool ignoreDistanceToSheet = false, bool ignorePortBounds = false ) {
		// The out values are defaults whenever the method returns false.
		sheetPosUV = default;
		portSort = default;

		SSheet sheet = sheetDoc.sheet;
		if( sheet?.outline == null ) {
			return false;
		}

		var bestPortSort = GetClosestViewport( in scenePos, sheetDoc, desiredPorts, ignoreDistanceToSheet, ignorePortBounds );
		if( bestPortSort != null ) {
			portSort = bestPortSort.Value;
			// The port UV is converted to sheet UV through the port's rect on the sheet.
			sheetPosUV = TransformPortUV2SheetUV( sheet, portSort.viewport, portSort.portUV );
			return true;
		}

		return false;
	}

	/// <summary>
	/// Picks the hit with the smallest absolute depth. On a tie the earlier port wins, because the
	/// test is strict. A null list or null port entries yield no hit.
	/// </summary>
	[CanBeNull]
	[MethodImpl( MethodImplOptions.AggressiveInlining )]
	private static PortSort? GetClosestViewport( in Vector3 scenePos, Project.Sheet sheetDoc, IReadOnlyList<SViewPort> portsToCheck, bool ignoreDistanceToSheet, bool ignorePortBounds ) {
		if( portsToCheck is null ) {
			return null;
		}

		PortSort? bestPortSort = null;

		for( int i = 0, n = portsToCheck.Count; i < n; ++i ) {
			PortSort? portSort = Belongs2PortData( sheetDoc, in scenePos, portsToCheck[ i ], ignoreDistanceToSheet, ignorePortBounds );
			if( portSort != null ) {
				if( bestPortSort is null || bestPortSort.Value.dist > portSort.Value.dist ) {
					bestPortSort = portSort;
				}
			}
		}
		return bestPortSort;
	}

	/// <summary>
	/// Matches by Id only. An empty or missing viewport list gives false.
	/// </summary>
	public static bool CheckViewportBelongsToSheet(SSheet sheet, SViewPort viewport) {
		bool exist = false;
		if ( sheet?.viewPorts?.Count > 0 ) {
			exist = sheet.viewPorts.Exists( vp => vp.Id == viewport.Id );
		}

		return exist;
	}

	
	/// <summary>
	/// The inverse of the portPos step in the private TransformSheetPosition2Scene. For example, a
	/// rect of (0.2,0.1,0.5,0.4) and port UV (0.5,0.5) give (0.45, 0.3).
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public  static Vector2 TransformPortUV2SheetUV( SSheet sheet, SViewPort viewport, Vector2 portUV ) {
		Rect papaRect = GetPortRectUV( sheet, viewport );
		return new Vector2( portUV.x*papaRect.width+papaRect.x, portUV.y*papaRect.height+papaRect.y );
	}

	/// <summary>
	/// MultiplyVector ignores translation. x and z are negated to match the axis reversal. The
	/// result is in port units, not UV.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector2 TransformSceneDirectionToSheet( Project.Sheet sheet, SViewPort viewPort, in Vector3 direction ) {
		Matrix4x4 inverseMatrix = GetViewportMatrix( sheet, viewPort ).inverse;
		Vector3 localDirection = inverseMatrix.MultiplyVector( direction );
		return new Vector2( -localDirection.x, -localDirection.z );
	}
	
	/// <summary>
	/// Converts a scene delta to sheet-UV delta. For example, a local x delta of -60 on a port 600
	/// units wide whose rect is 0.5 wide gives 60/600 × 0.5 = 0.05.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector2 TransformSceneDeltaToSheetUVDelta( Project.Sheet sheet, SViewPort viewPort, in Vector3 delta ) {
		Matrix4x4 inverseMatrix = GetViewportMatrix( sheet, viewPort ).inverse;
		Vector3 localDelta = inverseMatrix.MultiplyVector( delta );
		Vector2 docSpaceDelta = new Vector2( -localDelta.x, -localDelta.z );
		SheetsHelper.GetPortMinMax_Units( viewPort, out Vector2 min, out Vector2 max );

		Vector2 scaledDelta = new Vector2( docSpaceDelta.x / ( max.x - min.x ) , docSpaceDelta.y / ( max.y - min.y ) );

		Rect uv = SheetsHelper.GetPortRectUV( sheet.sheet, viewPort );

		return new Vector2( scaledDelta.x * uv.width, scaledDelta.y * uv.height );
	}


	//Document space == vector document absolute meter space.
    public static Vector2 ConvertFromUVToDocumentCoordinates([NotNull] ISheetView sheet, Vector2 uv) {
	    // Scales UV by the document rect's size only. The rect's position is not added.
	    Rect rc = sheet.GetDocumentRect();
	    return new Vector2(uv.x*rc.width, uv.y*rc.height);
    }



    #endregion

    #region viewports, sheets.

    /// <summary>
    /// Horizontal means the port's X and Z bases have almost no world-Y part, so the sheet plane
    /// lies flat.
    /// </summary>
    [MethodImpl( MethodImplOptions.AggressiveInlining )]
	public static bool IsHorizontalViewport(Project.Sheet sheetDoc, SViewPort port, float epsilon = 0.01f) {
		Matrix4x4 viewportMatrix = GetViewportMatrix( sheetDoc, port );
		return IsHorizontalMatrix( ref viewportMatrix, epsilon );
	}
	
	[MethodImpl( MethodImplOptions.AggressiveInlining )]
	private static bool IsHorizontalMatrix( ref Matrix4x4 m, float epsilon = 0.01f ) {
		// Row 1 holds the world-Y components of the X, Y and Z bases. Origin y, in w, is dropped
		// by the Vector3 conversion.
		Vector3 up = m.GetRow(1);
		return Mathf.Abs(up.x) < epsilon && Mathf.Abs(up.z) < epsilon;
	}
	
	/// <summary>
	/// Tests whether the view direction is vertical rather than checking the bases. The epsilon is
	/// chosen by the caller.
	/// </summary>
	public static bool IsHorizontalViewport(Project.Sheet sheetDoc, SViewPort port, out Vector3 viewDir, float epsilon = 0.01f) {
		Matrix4x4 viewportMatrix = GetViewportMatrix( sheetDoc, port );
		viewDir = GetPortViewDir(ref viewportMatrix);
		return IsVertical(viewDir, epsilon);
	}
	
	/// <summary>
	/// With epsilon 0.01 this accepts directions within about 8.1° of straight up or down, since
	/// acos(0.99) ≈ 8.1°.
	/// </summary>
	public static bool IsVertical(Vector3 forward, float epsilon = 0.01f) {
		return 1 - Mathf.Abs(Vector3.Dot(forward.normalized, Vector3.up)) < epsilon;
	}

	/// <summary>
	/// Two passes: depth limits, then UV bounds. Either can be skipped by its flag. A port without
	/// a crop box yields null.
	/// </summary>
	[CanBeNull]
	[MethodImpl( MethodImplOptions.AggressiveInlining )]
	private static PortSort?  Belongs2PortData( Project.Sheet sheetDoc, in Vector3 scenePos, SViewPort port, bool ignoreDistanceToSheet, bool ignorePortBounds ) {
	    BoundingBoxXYZ cropBox = port?.cropBox;
		if( cropBox == null ) {
			return null;
		}

		// world space to local
		Matrix4x4 portMatrix = GetViewportMatrix( sheetDoc, port );
		Matrix4x4 m = portMatrix.inverse;

		Vector3 localPos = m.MultiplyPoint( scenePos );
		localPos = -localPos;	//axis reverse

		Vector3 m1 = portMatrix.GetRow(1);
		// Mathf.Sign returns 1 for 0, so the depth sign flips only when the Y basis points
		// downward. For example, a negated local y of -2 with m1.y = 1 gives a signed distance of
		// 2.
		float signedDistToSheet = -localPos.y * Mathf.Sign( m1.y );

		//====================
		//PASS[0] Is it inside the bounds of the viewport?
		//Check the depth bounds; accept a small epsilon (MIN_OFFSET)
		bool boundsSatisfied;
		if( ignoreDistanceToSheet ) {
			boundsSatisfied = true;
		} else {
			CalculateViewportBounds( sheetDoc, port, out double? upperBound, out double? lowerBound );

			// A null limit is unlimited on that side. For example, an upper limit of 8.86 still
			// accepts 8.865 because of the 0.01 tolerance.
			bool okMax = upperBound is null || signedDistToSheet < upperBound + MIN_OFFSET;
			bool okMin = lowerBound is null || signedDistToSheet > lowerBound - MIN_OFFSET;

			boundsSatisfied = okMax && okMin;
		}

		if ( !boundsSatisfied ) {
			return null;
		}
		

		//====================
		//PASS[1]: Is it actually onto the UV plane. Finalize the find, map onto the UV plane.
		GetPortMinMax_Units( port, out Vector2 Vmin, out Vector2 Vmax );

		// The same mapping as ProjectOnViewport: the inverse of the UV-to-unit step in
		// TransformPortPos2Scene.
		var portUV = new Vector2( (localPos.x - Vmin.x) / (Vmax.x - Vmin.x), (localPos.z - Vmin.y) / (Vmax.y - Vmin.y));

		//Point outside of the bounds, Ignore
		if( !ignorePortBounds ) {
			if( portUV.x < 0 || portUV.y < 0 || portUV.x > 1 || portUV.y > 1 ) {
				return null;
			}
		}


		// dist is the absolute depth, so a point slightly behind the sheet can beat one further in
		// front.
		var res = new PortSort {
			viewport = port, dist = Mathf.Abs( signedDistToSheet ), signedDist = signedDistToSheet, portUV = portUV
		};

		return res;
	}

	/// <summary>
	/// An unlimited level gives null, meaning no limit on that side.
	/// </summary>
	private static double? GetBoundFromLevel(UserRangeData level) {
		if (level.isUnlimited)
			return null;
		return level.CutOffset;
	}

	private static double? GetBoundFromLevel(LevelData level)
	{
		if (level.isUnlimited)
			return null;
		return level.CutOffset;
	}

	/// <summary>
	/// Missing limits become FLOOR_HEIGHT or UNDER_FLOOR. Every value passes through float, so it
	/// loses double precision. For example, with far clipping disabled this returns 0 and
	/// UNDER_FLOOR.
	/// </summary>
	public static void CalculateFiniteViewportBounds(Project.Sheet sheetDoc, SViewPort port, out double upperBoundValue, out double lowerBoundValue)
	{
		CalculateViewportBounds(sheetDoc, port, out double? upperBound, out double? lowerBound);

		upperBoundValue = upperBound == null ? (float)FLOOR_HEIGHT : (float)upperBound;
		lowerBoundValue = lowerBound == null ? (float)UNDER_FLOOR : (float)lowerBound;
	}

	/// <summary>
	/// Precedence is: the user view range with both levels, then the view range with both levels,
	/// then far clipping, then an orientation default. A range missing either level is skipped
	/// entirely.
	/// </summary>
	public static void CalculateViewportBounds(Project.Sheet sheetDoc, SViewPort port, out double? upperBound, out double? lowerBound)
	{
		UserViewRange userViewRange = port.userViewRange;
		ViewRange viewRange = port.viewRange;
		FarClipping farClipping = port.farClipping;

		if (userViewRange != null && userViewRange.LevelTop != null && userViewRange.LevelBottom != null)
		{
			upperBound = GetBoundFromLevel(userViewRange.LevelTop);
			lowerBound = GetBoundFromLevel(userViewRange.LevelBottom);
		}
		else if (viewRange != null && viewRange.LevelTop != null && viewRange.LevelBottom != null)
		{
			upperBound = GetBoundFromLevel(viewRange.LevelTop);
			lowerBound = GetBoundFromLevel(viewRange.LevelBottom);
		}
		else if (farClipping is not null)
		{
			// Far clipping always caps the upper side at 0. The lower side is the clip offset when
			// clipping is enabled, and unlimited when it is not.
			if (farClipping.Enabled)
			{
				upperBound = 0;
				lowerBound = farClipping.Offset;
			}
			else
			{
				upperBound = 0;
				lowerBound = null;
			}
		}
		else
		{
			// Horizontal ports get the asymmetric floor limits. Others get plus or minus
			// THRESHOLD_DIST.
			if (IsHorizontalViewport(sheetDoc, port))
			{
				upperBound = FLOOR_HEIGHT;
				lowerBound = UNDER_FLOOR;
			}
			else
			{
				upperBound = THRESHOLD_DIST;
				lowerBound = -THRESHOLD_DIST;
			}
		}
	}

	// projects world point to sheet plane (ortho view)
	public static bool ProjectOnViewport( Project.Sheet sheetDoc, Vector3 scenePos, SViewPort port, out Vector2 uv ) {
		uv = Vector2.zero;
		BoundingBoxXYZ cropBox = port.cropBox;
		if ( cropBox == null ) {
			return false;
		}

		// world space to local
		Matrix4x4 portMatrix = GetViewportMatrix( sheetDoc, port );
		Matrix4x4 m = portMatrix.inverse;

		Vector3 localPos = m.MultiplyPoint( scenePos );
		localPos = -localPos;// axis reverse

		GetPortMinMax_Units( port, out Vector2 Vmin, out Vector2 Vmax );

		uv.x = ( localPos.x - Vmin.x ) / ( Vmax.x - Vmin.x );
		uv.y = ( localPos.z - Vmin.y ) / ( Vmax.y - Vmin.y );
		
		return !( uv.x < 0 || uv.y < 0 || uv.x > 1 || uv.y > 1 );
	}

    // Creates a transformation matrix that converts a point (x, y, 0) specified in screen space to 3D space, direction = normal for this transformation space
    public static Matrix4x4 GetViewportMatrix(Project.Sheet sheetDoc, SViewPort port)
	{
		// The crop box transform is stored relative to the sheet, and combining it with
		// sheetDoc.transform gives the absolute port transform. port.cropBox must not be null.
		var portTransfromRelative = port.cropBox.transform;
		// doc transform relative port transform = port transform absolute.
		var portTransfromAbsolute = Transform_d.RelToAbsOnStack(sheetDoc.transform, portTransfromRelative);
		return portTransfromAbsolute.BuildMatrix();

	}

	//outputs and consumes absolute transformations from origin of the world, normilized vectors.
	//output is a Horisontal Matrix.
	public static Matrix4x4 BuildMatrix(this in ValueTuple<Vector3d, Vector3d, Vector3d, Vector3d> tuple) {
		(Vector3d BasisX, Vector3d BasisY, Vector3d BasisZ, Vector3d Orig) = tuple;
		// Each tuple item becomes one matrix column. The origin column's w of 1 makes
		// MultiplyPoint apply the translation. Doubles are narrowed to float.
		return new Matrix4x4(
			new Vector4((float)BasisX.x, (float)BasisX.y, (float)BasisX.z, 0),
			new Vector4((float)BasisY.x, (float)BasisY.y, (float)BasisY.z, 0),
			new Vector4((float)BasisZ.x, (float)BasisZ.y, (float)BasisZ.z, 0),
			new Vector4((float)Orig.x,   (float)Orig.y,   (float)Orig.z,   1));
	}

	/// <summary>
	/// Takes absolute axes and origin and stores them relative to the sheet transform, the form
	/// GetViewportMatrix combines with sheetDoc.transform.
	/// </summary>
	public static void UpdateViewport( Project.Sheet sheetDoc, SViewPort port, Vector3 x, Vector3 y, Vector3 z, Vector3 orig )
	{
		Transform_d abstransform = new Transform_d();

		abstransform.BasisX = x.ToVimVector3d();
		abstransform.BasisY = y.ToVimVector3d();
		abstransform.BasisZ = z.ToVimVector3d();
		abstransform.Orig   = orig.ToVimVector3d();

		//Turn back into relative transform of the viewport:
		abstransform = Transform_d.AbsToRel(sheetDoc.transform, abstransform);

		port.cropBox.transform = abstransform;
	}
	#endregion

	#region  marker jump 3d

	/// <summary>
	/// For each project sheet, keeps those where the point maps into some viewport with bounds and
	/// depth checked. The projection is recorded per sheet in the dictionary. The returned wrapper
	/// list is new and outlives the pooled sheet list.
	/// </summary>
	public static List<SheetFilterWrapper> GetSheetsToJumpFrom3D(Vector3 pos, out Dictionary< Project.Sheet, SheetsHelper.PortSort > sheet2projection) {

		using ( GetSheetsPooled( out List<Project.Sheet> sheets ) ) {

			int sheetsCount = sheets?.Count ?? 0;
			sheet2projection = new Dictionary< Project.Sheet, PortSort > ( sheetsCount );
			List<SheetFilterWrapper> sheetsWrap = new List<SheetFilterWrapper>( sheetsCount );

			if( sheets != null ) {
				foreach( var sheet in sheets ) {
					PortSort? portSortRes = SheetsHelper.TransformScenePosition2Sheet( sheet, pos );
					if( portSortRes.HasValue ) {
						sheet2projection[ sheet ] = portSortRes.Value;
						sheetsWrap.Add( new SheetFilterWrapper( sheet ) );
					}
				}
			}

			return sheetsWrap;
		}
	}

	/// <summary>
	/// Returns markups that should be drawn over given sheet
	/// </summary>
	/// <remarks>This method doesn't use markers container as images and markers drawing callbacks are not invoked for 
	/// this kind of containers.</remarks>
	/// <param name="exception">optional exception: marker wich should be kicked out from the results</param>
	public static List<IssueAndMarkupsPack> GetMarkupsOnSheet(Project.Sheet sheetDocument, Marker exception = null, Predicate<MarkerComponent> predicate = null, Predicate<MarkerComponent> predicateForceInclude = null) {
		List<IssueAndMarkupsPack> res = new List<IssueAndMarkupsPack>();

		if (sheetDocument != null) {
			// Defaults accept every issue and force none in.
			predicate ??= issue => true;
			predicateForceInclude ??= issue => false;

			var sheetIssues = Singleton<Markers2>.Instance.issues.FindAll(issue =>
				IsIssueMarkupVisibleOnSheet(issue, sheetDocument, exception, predicate, predicateForceInclude)
			);

			foreach (var sheetIssue in sheetIssues) {
				var markupsOverSheet = sheetIssue.selectedMarkups.markupsOverSheet;

				// Issues without markups over the sheet are left out even when they pass the
				// filters.
				if (markupsOverSheet != null) {
					res.Add(new IssueAndMarkupsPack(sheetIssue, markupsOverSheet));
				}
			}
		}

		return res;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static bool IsIssueMarkupVisibleOnSheet(MarkerComponent issue, Project.Sheet sheetDocument, Marker exception, Predicate<MarkerComponent> predicate, Predicate<MarkerComponent> predicateForceInclude) {
		// An issue must pass the filter or be forced in, must not be the excluded marker (by
		// GUID), and must have been created on this sheet. Forced issues are still subject to
		// predicate.
		if ((issue.IsPassedFilter.Value || predicateForceInclude(issue)) && (exception == null || issue.data.GUID != exception.GUID)
			&& issue.selectedData.IsMarkerCreatedOnSheet(sheetDocument.UUID)) {
			return predicate(issue);
		}

		return false;
	}

	#endregion

	#region Revision external control helpers

	/// <summary>
	/// 3D data is attached only when pos falls inside some overlay viewport of a sheet that has
	/// sheet data.
	/// </summary>
	[MethodImpl( MethodImplOptions.AggressiveInlining )]
	public static SheetMarkerData GetSheetData( Project.Sheet sheet, Marker.SheetRevision sheetRevision, Vector2 pos ) {
		SheetMarkerData r = new SheetMarkerData( sheet, sheetRevision, pos, 1 );

		//[3d] is heavy, costly, so it's better to calculate after all required data is filled and make update call after that
		if ( sheet.sheet != null && TransformSheetPosition2Scene( sheet, pos, out var tsp ) ) {
			Vector3 normalOrCurrentCameraDir = GetForwardOrCurrentCameraIfPortHorizontal( sheet, tsp.port );

			r.Set3dData( new SheetMarkerMappingData( tsp.port, tsp.portUV, tsp.scenePos, normalOrCurrentCameraDir ) );
		}

		return r;
	}

	/// <summary>
	/// With epsilon 0.1, a port counts as horizontal when its view direction is within about 25.8°
	/// of vertical. Such ports use the camera's forward instead of their own normal.
	/// </summary>
	public static Vector3 GetForwardOrCurrentCameraIfPortHorizontal(this Project.Sheet sheet, SViewPort port) {
		Vector3 dir;
		var isHorizontalViewPort = SheetsHelper.IsHorizontalViewport( sheet, port, out Vector3 vecViewPortNomrlXYZ, 0.1f );
		if ( !isHorizontalViewPort ) {
			dir = vecViewPortNomrlXYZ;
		} else {
			dir = UnityHelpersShared.CameraTransform.forward;
		}

		return dir;
	}

	/// <summary>
	/// Null when there is no comparing sheet.
	/// </summary>
	public static SheetCompare.AllData? GetCompareData( SheetRevision comparingSheet, SheetCompare.ModeSettings settings, Vector2 offset ) {
		if( comparingSheet == null )
			return null;

		return new SheetCompare.AllData( comparingSheet, new SheetCompare.Settings( settings, offset ) );
	}

	/// <summary>
	/// Returns null for null input. When the sheet has CDE data that cannot be resolved against the
	/// current project, it logs an error and also returns null. Sheets without CDE data get a null
	/// link.
	/// </summary>
	public static Marker.SheetRevision GetRevisionVimData(SheetRevision sheetData) {
		Marker.SheetRevision r = null;

		if(sheetData != null) {

			Marker.CDELink trail = null;
			bool isRevisionDataFoundCorrect = true;
			if(sheetData.cde != null) {
				trail = sheetData.cde.TryGetFullRevisionDataWithCurrentProject();
				if(trail == null)
					isRevisionDataFoundCorrect = false;
			}
            if(isRevisionDataFoundCorrect) {
				r = new Marker.SheetRevision( sheetData.sheetDoc.nn.UUID, sheetData.dbRevision.nn.uuid, trail );
			} else {
				Debug.LogError( "Exception: HandleIssueCreated unexpected state: compare data invalid" );
            }
			
		}
        

		return r;
	}
    #endregion


    #region user rights helperr

    public enum eSheetActions {
	    EXPORT,
	    DELETE,
	    RENAME,
	    MOVE,
	    TAG,
	    OVERLAY,
        REVERT_REVISION,
        DETACH_FROM_CDE,
        EDIT_VIEWPORTS
    }

    /// <summary>
    /// Determines whether use has right to do action with given sheet document. You can pass null for single 2d files (no sheets in storage).
	/// </summary>
    public static bool HasActionRights(this Project.Sheet doc, eSheetActions action) {
		// A null document denies every action.
		if(doc == null)//empty call? multi-select?
			return false;

        switch(action) {
			// Export is allowed for any non-null document.
			case eSheetActions.EXPORT:          return true;

			case eSheetActions.DELETE:
			case eSheetActions.RENAME:
			case eSheetActions.MOVE:
			case eSheetActions.TAG:
			case eSheetActions.OVERLAY:
			case eSheetActions.REVERT_REVISION:
			case eSheetActions.EDIT_VIEWPORTS:
				return HasEditRights(doc);

			// Detaching needs both edit rights and an existing CDE link.
			case eSheetActions.DETACH_FROM_CDE:
				return HasEditRights(doc) && IsConnectedToCDE(doc);

			// Reached only by values outside the listed members, which are logged and denied.
			default:
				Debug.LogError("Exception: unknown rights, add to the switch-case "+ action.ToString());
				return false;
		}
	}

	public static bool IsSameBody(Project.Sheet sheet0, Project.Sheet sheet1) {

		// Two nulls count as the same body; exactly one null does not.
		if( sheet0 == null || sheet1 == null ) {
			return sheet0 == null && sheet1 == null;
		}

		return vim.SheetLocation.IsLocalEquals( sheet0.body?.location, sheet1.body?.location );
	}

	/// <summary>
	/// True when the sheet body has local content, or when it is empty but holds a CDE link.
	/// </summary>
	public static bool IsExistBody(Project.Sheet sheet) {
		// Check empty body. It can be cde link
		var body  = sheet.Body;
		int bodyIndex = body.GetIndexBySubtype(Project.ContentSubtype.Sheet);

		if(!body.IsEmpty(bodyIndex))
			return true;

		return body.IsCDELinkByIndex(bodyIndex); //not empty, but cde (empty + cde == non-local)
	}

	public static NN<ProjectRev> GetRevisionNN(NN<Project.Sheet> doc) {
		return GeneralHelper.CreateNN<ProjectRev>( doc.nn.Revision() ).Value;
	}

	public static bool IsConnectedToCDE(this Project.Sheet doc) {
		return GetCdeLink(doc) != null;
	}

    public static ICde GetCdeType(this Project.Sheet doc)
    {
        return CdeHelper.GetCdeType(GetCdeLink(doc));
    }

    public static Project.CDELink GetCdeLink(Project.Sheet doc) {
		return doc?.Body?.GetCDELink(Project.ContentSubtype.Sheet);
	}

	public static bool IsConnectedToSheet(CdeFileLink link) {
		return GetConnectedSheet( link ) != null;
	}

    /// <summary>
    /// When several sheets share the provider and file id, the first one returned wins.
    /// </summary>
    public static Project.Sheet GetConnectedSheet(CdeFileLink link) {
        string providerName = link.cdeObj.nn.Provider();
        string field = link.fileId;
        var sheets = LoadedProject.Instance?.GetSheetsByCDELink(providerName, field);
        if(sheets != null && sheets.Count > 0)
            return sheets[0];

        return null;
	}



    /// <summary>
    /// False when no project is loaded.
    /// </summary>
    public static bool HasEditRights(this Project.Sheet doc) {
		var project = LoadedProject.Instance;
		return project != null && project.IsEnableEdit( doc );
	}

	/// <summary>
	/// In zoom mode the wheel always zooms. Otherwise it zooms only while Control is held and pans
	/// the rest of the time through a fake drag of (0, -500 × value). WheelZoom may be null.
	/// DragStart and FinishDrag are called without null checks.
	/// </summary>
	public static void WheelStrategy(bool wheelIsZoom, Vector2 center, float value, Action<Vector2, float> WheelZoom, Func<Vector2, Vector2, bool> DragStart, Action<bool> FinishDrag) {
		if(wheelIsZoom) {
            //for workflows where zoom is the major zomming function - zoom it is. 
            WheelZoom?.Invoke(center, value);
		} else {
            // ctrl + wheel means zoom->scale for viewers, touchpad based workflow for others.
            if ( InputHelper.IsAnyControlPressed ) {
                // FinishDrag runs only when DragStart accepted the drag.
                WheelZoom?.Invoke(center, value);
            } else {
                // shift + wheel & wheel means a natural pan
                // ( have to fake drag as drag has more control to jump itself to scrolled object. )
                if (DragStart( center, new Vector2(0, -wheelDragKf * value) ))
                    FinishDrag(false);
            }
        }
	}

    #endregion

    /// <summary>
    /// PDF maps to sheet_pdf, DWF and DWFx map to CAD, and any other type maps to the default
    /// subtype.
    /// </summary>
    public static DocumentContentSubType ContentSubType( this VectorDocumentProcessor.DocumentType docType ) {
		switch ( docType ) {
			case VectorDocumentProcessor.DocumentType.PDF:
				return DocumentContentSubType.sheet_pdf;
			case VectorDocumentProcessor.DocumentType.DWF:
			case VectorDocumentProcessor.DocumentType.DWFx:
				return DocumentContentSubType.CAD;
			default:
				return DocumentContentSubType._default;
		}
	}
	public static void ShowConfirmationCreateUnsyncedIssueMessageOrAct( Project.Sheet sheet, Action act ) {
		// Asks for confirmation only when the sheet has local changes in a non-local project. act
		// runs only if the user confirms. In every other case act runs at once.
		if( sheet != null && HasLocalChanges( sheet ) && LoadedProject.Instance != null && !LoadedProject.Instance.IsLocal ) {
			Action<bool> _act = _continue => {
				if( _continue ) {
					act?.Invoke();
				}
			};

			SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation( UserText.issueUnsyncedSheet, UserText.OK, UserText.Cancel, _act );
		} else {
			act?.Invoke();
		}
	}

	/// <summary>
	/// Stops early when the progress UI is not opened. The unlink task runs as a foreground project
	/// operation. The screen is restored unless the app-wide token was cancelled.
	/// </summary>
	public static async void DetachSheets( List<Project.Sheet> selectedFiles, bool tryLoad ) {
		if( !await SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync( UserText.Detaching2dFromDocs, "", 0f, true ) ) {
			return;
		}

		await vim.AppOp.Exec.ProjectForeground<amazon.lib.ResultInfo>( Singleton<ProjectOpener>.Instance.CreateMiddleProgress, "LoadScene", async ( ctx, pr ) => {
			pr.Report( new vim.AppOp.ProgressReporterCmd().OperationName( UserText.Detaching2dFromDocs ) );
			TaskUnlinkFromCDE task = new TaskUnlinkFromCDE( null );
			return ( await task.DoAsync( ctx, pr, selectedFiles, tryLoad ) ).resInfo;
		}, amazon.lib.RevisionControl.ProcessAsyncExceptionInfo, true, 0 );

		if( vim.AppOp.ResourceGuard.App.Token.IsCancellationRequested ) {
			return;
		}

		SingletonShared<IPlatformSpecific>.Instance.RevertScreen();
	}

	public static bool IsAnySheetChanges( IEnumerable<Project.DocumentChange> docChanges ) {
		return docChanges != null && docChanges.Any( IsSheetChange );
	}

	public static bool IsAnySheets( IEnumerable<Project.IDocument> documents ) {
		return documents != null && documents.Any( IsSheet );
	}

	/// <summary>
	/// True only for a change whose document is a Sheet. The is-test already rejects null.
	/// </summary>
	public static bool IsSheetChange( Project.DocumentChange change ) {
		return change.doc != null && change.doc is Project.Sheet;
	}

	public static bool IsSheet( Project.IDocument doc ) {
		return doc != null && doc is Project.Sheet;
	}

	/// <summary>
	/// Same test as IsSheetChange, but also hands back the sheet, or null.
	/// </summary>
	public static bool IsSheetChange( Project.DocumentChange change, out Project.Sheet sheetDoc ) {
		bool isSheet = false;
		sheetDoc = null;
		if( change.doc is Project.Sheet sheet ) {
			sheetDoc = sheet;
			isSheet = true;
		}
		return isSheet;
	}

	public static bool IsSheet( Project.IDocument doc, out Project.Sheet sheetDoc ) {
		bool isSheet = false;
		sheetDoc = null;
		if( doc is Project.Sheet sheet ) {
			sheetDoc = sheet;
			isSheet = true;
		}
		return isSheet;
	}

	/// <summary>
	/// Detaches CDE-linked sheets from their CDE files. It can download contents first, then for
	/// each sheet builds a preview from the cached file and rewrites the sheet body from local
	/// files. After a failure, a reporter that supports skipping chooses between skip, cancel and
	/// repeat. The first unresolved failure ends the run.
	/// </summary>
	public class TaskUnlinkFromCDE : amazon.lib.RevisionControl.ITaskSheetsUnlinkFromCDE {
		/// <summary>
		/// When set, cache file paths come from this project instead of each content's own project.
		/// </summary>
		ralveto.Project parentProject;
		/// <summary>
		/// Starts as Ok and is returned with the first failing result.
		/// </summary>
		amazon.lib.RevisionControl.TaskSheetsUnlinkFromCDERes task_res = new amazon.lib.RevisionControl.TaskSheetsUnlinkFromCDERes { resInfo = amazon.lib.ResultInfo.Ok };

		public TaskUnlinkFromCDE(ralveto.Project parentProject = null) {
        	this.parentProject = parentProject;
		}

		public async Task<amazon.lib.RevisionControl.TaskSheetsUnlinkFromCDERes> DoAsync(vim.AppOp.Context ctx, vim.AppOp.IProgressReporter pr, List<Project.Sheet> sheets, bool tryLoad) {

			List<Project.Sheet> sheets_with_cde_file = new List<Project.Sheet>(sheets.Count);
			foreach (Project.Sheet sheet in sheets) {
                if (sheet.Body.IsCDELink(Project.ContentSubtype.Sheet))
                    sheets_with_cde_file.Add(sheet);
			}

			// Nothing to detach, so the result stays Ok.
			if (sheets_with_cde_file.Count == 0) 
                return task_res;

			HashSet<string> connectedSheetIds = new HashSet<string>();

			// When tryLoad is set, loading takes 0.8 of the progress and the sheets share the
			// rest. For example, 4 sheets give 0.05 each, or 0.25 each without loading.
			float loadProgressInv = 0;
			if (tryLoad) {
				loadProgressInv = 0.8f;
				var contents = new List<Project.IContent>(sheets_with_cde_file.Count);
				foreach (var sheet in sheets_with_cde_file)
					contents.Add(sheet.Body);
				var res = await amazon.lib.RevisionControl.RequestContentAsync(ctx, pr?.CreateChild(loadProgressInv), contents, Project.ContentSubtype.Sheet);
				if(!res.IsOk) {
					task_res.resInfo = res;
					return task_res;
				}
            }

			float sheetProgressInv = (1 - loadProgressInv) / sheets_with_cde_file.Count;
			foreach (Project.Sheet sheet in sheets_with_cde_file) {

				// Cancellation is checked before each sheet and returns Cancelled.
				if (ctx.CancellationToken.IsCancellationRequested) {
					task_res.resInfo = new amazon.lib.ResultInfo(amazon.lib.Result.Cancelled);
					return task_res;
				}

				if (connectedSheetIds.Contains(sheet.UUID)) {
					pr?.Report(new vim.AppOp.ProgressReporterCmd().IncProgress(sheetProgressInv));
					continue;
				}

				var content = sheet.Body;
				ralveto.Project.CDELink cde_link = content.GetCDELink(Project.ContentSubtype.Sheet);
				Project cache_project = content.project;
				if (parentProject != null) {
					cache_project = parentProject;
				}
				string content_filename = cache_project.GetCacheFilePath(cde_link);
				string preview_path = null;
				string metaPath = null;
				amazon.lib.ResultInfo resInfo = amazon.lib.ResultInfo.Ok;

				// When the cached file is missing, the preview is skipped and UpdateRegular gets a
				// null file name.
				if ( !string.IsNullOrEmpty( content_filename ) ) {
					if ( File.Exists( content_filename ) ) {
						// Any reporter answer other than Cancel or Skip repeats the preview
						// attempt. Without a skip-capable reporter, a failure is treated as
						// Cancel.
						while (true) {
							TaskSheetPreview.Res preview = await new TaskSheetPreview().DoAsync(sheet, content_filename);
							if (preview.result) {
								preview_path = preview.preview_path;
								metaPath = preview.metaPath;
								break;
							}

							resInfo = new amazon.lib.ResultInfo(amazon.lib.Result.ImageProcessingFailure, "Error create sheet preview");
							var r = vim.AppOp.SkipEnum.Cancel;

							if(pr is SheetsHelper.ISkipSheetSheetCDEConvertProgressReporter skip_pr)
								r = await skip_pr.RequestSkipSheetCDEConvertAsync(sheet, resInfo);

							if(r == vim.AppOp.SkipEnum.Cancel) {
								task_res.resInfo = resInfo;
								return task_res;
							} else if(r == vim.AppOp.SkipEnum.Skip) {
								//continue without preview
								break;
							}
						}
					} else {
						content_filename = null;
					}
				}

				// Same retry rules. Cancel keeps the failing result so the check below returns it.
				// Skip turns the result into Ok and moves on.
				while (true) {
					resInfo = sheet.UpdateRegular(preview_path, content_filename, metaPath, (DocumentContentSubType)sheet.BodyType,
						sheet.PageNumber, sheet.Rotation, sheet.sheet, sheet.sheet != null ? sheet.sheet.GetRevision() : string.Empty, false, false);

					if (resInfo.IsOk)
						break;

					var res = vim.AppOp.SkipEnum.Cancel;

					if(pr is SheetsHelper.ISkipSheetSheetCDEConvertProgressReporter skip_pr)
						res = await skip_pr.RequestSkipSheetCDEConvertAsync( sheet, resInfo ); //show sheet + error

					if(res == vim.AppOp.SkipEnum.Cancel) {
						break;
					} else if(res == vim.AppOp.SkipEnum.Skip) {
						resInfo = amazon.lib.ResultInfo.Ok;
						break;
					}
				}

				// Temporary preview and meta files are deleted whatever the outcome. Delete errors
				// are ignored.
				if (!string.IsNullOrEmpty(preview_path)) {
					try {
						File.Delete(preview_path);
					} catch {
					}
				}
				if (!string.IsNullOrEmpty(metaPath)) {
					try {
						File.Delete(metaPath);
					} catch {
					}
				}

				if (!resInfo.IsOk) {
					task_res.resInfo = resInfo;
					return task_res;
				}

                pr?.Report(new vim.AppOp.ProgressReporterCmd().IncProgress(sheetProgressInv));
			}

			return task_res;
		}

		/// <summary>
		/// Turns the processor's callback into a Task. The two temporary paths are created before
		/// the call and reported back with the boolean result.
		/// </summary>
		public class TaskSheetPreview {
			public struct Res {
				public bool result;
				public string preview_path;
				public string metaPath;
			}

			public Task<Res> DoAsync(Project.Sheet sheet, string bodyPath) {
				var tcs = new TaskCompletionSource<Res>();
				string preview_path = ralveto.Utils.GetTempFileName();
				string metaPath = ralveto.Utils.GetTempFileName();

				VectorDocumentProcessor.Instance.AsyncGetSheetPreview(bodyPath, sheet.PageNumber, sheet.Rotation, preview_path, null, metaPath, () => true,
					res => tcs.SetResult(new Res { result = res, preview_path = preview_path, metaPath = metaPath }));

				return tcs.Task;
			}
		}
	}

	/// <summary>
	/// Implemented by progress reporters that can ask the user whether to skip, cancel or repeat a
	/// failed sheet conversion.
	/// </summary>
	public interface ISkipSheetSheetCDEConvertProgressReporter {
		Task<vim.AppOp.SkipEnum> RequestSkipSheetCDEConvertAsync(Project.Sheet sheet, amazon.lib.ResultInfo resInfo);
	}

	public interface ISkipSheetSheetCDELoadProgressReporter {
		Task<vim.AppOp.SkipEnum> RequestSkipSheetCDELoadAsync(ralveto.Project prj, Project.Sheet sheet, amazon.lib.ResultInfo resInfo);
	}

    public static UnityEngine.Vector2 TransformMouseToSheet(this ISheetView sheetView, UnityEngine.Vector2 mouse, Rect? uiViewportRect = null) {
		Rect rc = sheetView.GetDocumentRect();
		var converted = SheetsHelper.ConvertMouseToSheetPosition(mouse, rc, uiViewportRect);
		return converted;
    }

	/// <summary>
	/// Subtracts the combined offset, then divides by the document size. For example, with
	/// documentRect (50,-300,400,200) and a UI rect whose xMin is 0 and yMax is 800, the offset is
	/// (50,900). Mouse (250,1000) then gives (200,100), which is (0.5,0.5).
	/// </summary>
	public static Vector2 ConvertMouseToSheetPosition(Vector2 mousePosition, Rect documentRect, Rect? uiViewportRect)
	{
		var offset = GetMouseOffsetToSheet(documentRect, uiViewportRect);
		var stepX = mousePosition - offset;
		stepX.x /= documentRect.width;
		stepX.y /= documentRect.height;
		return stepX;
	}

	public static Vector2 GetMouseOffsetToSheet(Rect documentRect, Rect? customVectorDocumentViewportUIRect)
	{
		// A null UI rect falls back to UI3ScreenRect.
		var offsetByViewportUI = GetMouseOffsetByVectorDocumentViewportUIRect(customVectorDocumentViewportUIRect ?? UnityHelpersShared.UI3ScreenRect);
		// The y part is -y - height, so the document's top edge becomes the reference.
		var offsetBySheet = new Vector2(documentRect.position.x, -documentRect.position.y - documentRect.height);
		return offsetByViewportUI + offsetBySheet;
	}

	static Vector2 GetMouseOffsetByVectorDocumentViewportUIRect(Rect vectorDocumentViewportUIRect)
	{
		// The reference corner uses the rect's xMin and yMax.
		float num = vectorDocumentViewportUIRect.yMax;
		return new Vector2(vectorDocumentViewportUIRect.xMin, num);
	}

	#region misc

	/// <summary>
	/// Returns the overlay viewport only when there is exactly one. Copying into a pooled list lets
	/// the overlays be enumerated once for both the count and the item.
	/// </summary>
	public static SViewPort GetFirstOverlayIfSingle(Project.Sheet sheetDoc) {
		using ( var lstPool = CollectionPool<List<SViewPort>, SViewPort>.Get( out List<SViewPort> lst ) ) {
			lst.AddRange( sheetDoc.GetOverlayViewports() );
			
			if( lst.Count == 1 ) {
				return lst[ 0 ];
			} else {
				return null;
			}
		}
	}

	/// <summary>
	/// Zero for a null document. Count() enumerates the overlays each time it is called.
	/// </summary>
	public static int GetOverlayViewportsCount(Project.Sheet sheetDoc) {
		if( sheetDoc == null ) {
			return 0;
		}

		return sheetDoc.GetOverlayViewports().Count();
	}

	#endregion
}
