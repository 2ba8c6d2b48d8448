using System;
using System.Runtime.InteropServices;

namespace ralveto.db
{
	/// <summary>
	/// The ordinals are stored, so append new members and do not reorder the existing ones.
	/// </summary>
	public enum ContentType
	{
	  v_scene_definition,   // item0: имена файлов, информация для скачивания файлов
	  v_scene_property,     // item1: отдельные файлы рассчитаны на атомарную загрузку
	  v_scene_items,        // item2: все кроме текстур, на скачивание всех вместе. он последний
	  v_scene_texs,
	  v_scene_lights,
	  v_scene_texs_dxt,
	  v_scene_texs_pvrtc,

	  user_props, // не хочу регистрировать в xml - нужно просто пометить тег - this is user field

	  /// <summary>
	  /// This is an alias for user_props, so the scene content kinds before it number 7 (0 to 6),
	  /// and scene_desc comes next at 8.
	  /// </summary>
	  v_scene_SIZE = user_props,
	  scene_desc,
	  e_settings,  //item2
	  e_sky,
	  e_watermark,

	  thumb,       // item3
	  p_settings,  //item4

	  v_tile_zips_location,
	  v_primary_queryable_attributes,
	  v_item_attribs_location,
	  v_headers_location,
	  v_viewports_location, // last of the viewer (v_) contents

	  cad,         // content of a cad (user props files sit next to its local file)
	  cad_part,

	  /// <summary>
	  /// This is a count sentinel and must stay the last member.
	  /// </summary>
	  SIZE,
	  // names the cloud client uses: the thumbnail kinds are thumb; the others are kinds of their own past the count
	  Thumbnail = thumb, CT_Project_Thumb = thumb, ADMIN_HEADER = SIZE + 1, ENTRY_PARAMS, RevitLinkSettings,
	  LinkedScenes, // the share GUI's (042) night import: the project's linked scenes, fetched before the merge
	  // the command line's (026) revisions list: the revision contents by their displayed names
	  ViewerScene = v_scene_definition, Description = scene_desc, EditorSettings = e_settings, Sky = e_sky, Watermark = e_watermark, Thumb = thumb,
	}

	/// <summary>
	/// The numeric values are persisted, and the trailing comments give the ordinals, so new
	/// members go just before SIZE.
	/// </summary>
	public enum ProjectParamType
	{
	  cache_format,
	  project_created, // 1
	  bucket_name,     // 2
	  title,           // 3

	  //Проект сам виноват, что показывает дату создания
	  title_changed,   // 4  дата последнего переименования проекта.
	  cloud_storage_api,
	  cloud_storage_local_dir,
	  last_revision_id,
	  last_update_revision_number,
	  region,  //9
	  revisionBeforeDetaching,
	  bucketNameBeforeDetaching,
	  home_viewpoint_changed,
	  permissions,
	  thumb_url, // symlink на кучерке
	  prefs,
	  abbreviate, // Используется в частности для формирования имени дерева фрейма Issue
	  external_links, // Ссылки на проекты в форме JSON строки
	  lastDateLoadFullCache, // 18 поле лишнее в идеале. Не свойство состяония. ?? зачем.. костыль для обхода долгого скана при монтировании
	  lastDateUpdateDB,      // 19 поле лишнее в идеале. Не свойство состяония. ?? нельзя удалять плохо.. (депрекирован)
	  project_cleared,       // Удалена схема проекта означает порчу БД удаление информации по схеме
	  uuid,
	  saved_heads_loaded,
	  license_id,
	  regularIssuesCreationDisabled,
	  ownerFullName, // Полное имя владельца, для отображения в диалоге "Change project owner"
	  clashAutomation,
	  allowClashBCFExport,
	  isWorkflowEnabled, 
	  customMapping,
	  isSeparatedProcoreStatuses,

	  /// <summary>
	  /// SIZE is fixed at 64 and not derived, so it caps how many parameters there can be and must
	  /// stay above the last real member.
	  /// </summary>
	  SIZE = 64, BucketRegion, CL_PREVIEW_IMAGE, CL_TITLE, LicenseId, PPT_ActualTitle, PPT_LocalStoragePath, PPT_NeedSetHomeViewpoint, PPT_NeedSetTitle, PPT_PreviewSmallImageDataLink, PPT_RevisionNumber, PreviewLink, PreviewSmall, ProjectPublished, RegularIssuesCreationDisabled = regularIssuesCreationDisabled, Title = title, TitleCommited = title_changed, TitleLocked = title_changed, TrumbUrl = thumb_url, 
	  // ClouderProject.HeaderAndUpload's names of the same parameters (its IsReadOnly has a slot of its own below SIZE)
	  cloud_bucket = bucket_name, cloud_project_uuid = uuid, cloud_license_id = license_id, projectRegularIssuesCreationDisabled = regularIssuesCreationDisabled, projectOwnerName = ownerFullName, projectLicenseClashAutomation = clashAutomation, projectLicenseClashBCFExport = allowClashBCFExport, projectLicenseWorkflowAutomation = isWorkflowEnabled, projectLicenseSeparatedProcoreStatuses = isSeparatedProcoreStatuses, serverRegion = region, projectName = title, cloudApi = cloud_storage_api, cloudLocalDir = cloud_storage_local_dir, lastRevID = last_revision_id, lastRevNumber = last_update_revision_number, myCloudPermissions = permissions, externalLinks = external_links, IsReadOnly = SIZE - 1,
	  // RevisionControl.UpdateProjectDBAndTypes's name: the revision number the local DB was last brought up to
	  CloudRevisionNumber = last_update_revision_number,
	  // ClouderProject.PullContent's pull: the highest revision number pulled so far, and the switch that keeps the
	  // home viewpoint when a newer revision arrives (values of their own)
	  maximum_revision = 100, pull_do_skip_home_point_change = 101,
	  // 015 AppViewerMaster: the bucket the uploader app gave the project on upload (stored as its bucket name)
	  uploadedBucketName = bucket_name,
	  // the command line's (026) revisions list: whether the home viewpoint was changed
	  HomeViewPointUuid = home_viewpoint_changed,
	  // the viewer's update check (047 ProjectOpener.OpenCloud): the revision the local DB was last brought up to
	  _COMMIT_SETTINGS_REVISION = last_update_revision_number,
	}

	public enum WorkingFolderPropEnum
	{
		Unknown,
		
		LoadFullCahceAndGCSettings, //unused
		LocalClockOffset,
	}

	/// <summary>
	/// Тип структуры документа. Не путать с видами веток.
	/// </summary>
	public enum DocumentType
	{
		view,   // View Document. The only kind of document type that will exists in "old" storages.
		sheet,  // Sheet Document. Contains only "document parts", and no content.
		track,  // Track Document. Contains some typed metadata (properties).
		cad,    // Cad file.
		folder, // Folder can exist only when document is a folder item. Not used by default in communications with external systems.

		/// <summary>
		/// This is a count sentinel and stays last.
		/// </summary>
		SIZE, DocCad, DocFolder, DocSheet, DocTrack, DocViewpoint, 
	}

	/// <summary>
	/// Тип структуры вида. Маркируется DocumentType.view
	/// </summary>
	public enum DocumentPartType
	{
		/* default */
		view, //View documents are presented as view parts only.

		/* exceptions */
		sheet,

		cad_part,
		instance_cad_part,

		/// <summary>
		/// This is a count sentinel and stays last.
		/// </summary>
		SIZE, PartCad, PartSheet, PartViewpoint, 
	} 

	/// <summary>
	/// Тип под-структуры вида. Маркируется DocumentPartType.[content]
	/// </summary>
	public enum DocumentContentType
	{
		//-- generic
		link,       // Link to external resource.
		import,     // Contains timeline content. Delta as content. There can be compatibility issues with different serialization.
		property,   // Property document type. 

		//-- extended
		user_property,
		body,
		path,

		cad_part_scene_definition,
		cad_part_scene_items,
		cad_part_scene_texs,
		cad_part_scene_texs_dxt,
		cad_part_scene_texs_pvrtc,
		cad_part_scene_texs_hires,
		cad_part_scene_texs_dxt_hires,

		state,      // excluded from the latest-content queries of a part (ProjectSQLiteBase)
		markups,
		model,
		vimx,
		LinkLocation,  // vimexp: the coordinate system of a document's links
		LinkVimeds,    // vimexp: where the linked scenes lie

		/// <summary>
		/// This is a count sentinel and stays last.
		/// </summary>
		SIZE,
		count = SIZE
	}
	/// <summary>
	/// Только под контроллем формата вида (если таковой существует)
	/// </summary>
	public enum DocumentContentSubType
	{
		// default
		_default,

		// sheet
		sheet_tiles,      // This is default for IOSheetViews
		sheet_pdf,        
		sheet_dwf,        

		// folder
		folder_view = 0,
		folder_sheet = 1,

		// vimexp: a sheet the CAD program drew itself (vector), which has no attribute file
		CAD = sheet_dwf,
	}

	/// <summary>
	/// Both fields sit at offset 0, so writing one and reading the other reinterprets the same 8
	/// bits; it does not convert between long and double.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	public struct DoubleLongUnion
	{
		[FieldOffset(0)]
		public long Long;

		[FieldOffset(0)]
		public double Double;
	}

	//------------------

	/// <summary>
	/// Тип поиска документов
	/// </summary>
	public enum HierarchyNodeType
	{
		Unknown,
		// The Navisworks plug-in (024) compares these by order: a model and folders above layers
		// and groups; ITEM and BODY bound the instanceable kinds (instances, composites, geometry).
		Model,
		Folder,
		Partition,
		Layer,
		Collection,
		Insert,
		Group,
		ITEM,
		BODY,
		Instance,
		Composite,
		Geometry,
		Other,
		RevitFamily,
		RevitInstance,
		LinkedIfcMesh,
		MAIN, Main, PRB_INFO, PRB_LOCAL, PRB_MAIN, Viewer, ViewReality,
		// Node kinds the host bridges (021 Archicad, 038 SketchUp) build.
		Component, Story, Entity,
		// the Revit plug-in's (037) tree nodes
		Room, Level,
		// Names the MicroStation plug-in (007) gives its element and level nodes; the Revit plug-in's (037) element nodes too.
		Element = Geometry, In_Model_DocumentSet = Layer,
		CompositeElementWithGeometry = Composite, FamilyType = RevitFamily,
		// The FBX importer's (025) name for a scene node with its mesh.
		Feature = Geometry,
	}

	public enum ImportRecordType
	{
		marker,
		started,
		ended,
		info,
	}

	public enum ProjectBranchType
	{
		main,
		viewer,
		import,
		cloud,
		unstable, MAIN = main, Main = main, PRB_INFO = OnBranch, PRB_LOCAL = work, PRB_MAIN = main, Viewer = viewer,
		Import = import, MASTER = main, // the scheduler's (020) names
		// ClouderProject.HeaderAndUpload's local work revision, built from the last revision
		work = unstable + 1,
		// ClouderProject.PullContent's pull states: the local head the viewer works on, the settled server
		// revisions, and pulled rows not settled yet (a value of its own)
		OnHead = viewer, Tail = main, OnBranch = 16,
		// 020's scene matching and 026's revisions list: the local development head the viewer works on
		Developement = viewer, Branch = viewer,
		// SheetsHelper's pending (not yet sent) revision: the local work revision
		Local = work
	}

	public enum PropVer
	{
		v1,
		v3,
		v2 = 2,     // the PropertyKeysValues layout (no PropertyKeysValues3 table)
	}
}
