namespace Autodesk.ProcessPower.ProjectManager
{
	using System.CodeDom.Compiler;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Globalization;
	using System.Resources;

	[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0"), DebuggerNonUserCode]
	internal class LocalResources
	{
		private static ResourceManager resourceMan;
		private static CultureInfo resourceCulture;

		internal LocalResources()
		{
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
					resourceMan = new ResourceManager("Autodesk.ProcessPower.ProjectManager.LocalResources", typeof(LocalResources).Assembly);
				return resourceMan;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static CultureInfo Culture
		{
			get => resourceCulture;
			set => resourceCulture = value;
		}

		internal static string IDS_DrawingNo => ResourceManager.GetString(nameof(IDS_DrawingNo), resourceCulture);

		internal static string IDS_DWG_HISTORY_STATUS_1 => ResourceManager.GetString(nameof(IDS_DWG_HISTORY_STATUS_1), resourceCulture);

		internal static string IDS_DWG_HISTORY_STATUS_2 => ResourceManager.GetString(nameof(IDS_DWG_HISTORY_STATUS_2), resourceCulture);

		internal static string IDS_DWG_HISTORY_STATUS_3 => ResourceManager.GetString(nameof(IDS_DWG_HISTORY_STATUS_3), resourceCulture);

		internal static string IDS_DWG_HISTORY_STATUS_4 => ResourceManager.GetString(nameof(IDS_DWG_HISTORY_STATUS_4), resourceCulture);

		internal static string IDS_DWG_HISTORY_STATUS_5 => ResourceManager.GetString(nameof(IDS_DWG_HISTORY_STATUS_5), resourceCulture);

		internal static string IDS_DWG_HISTORY_STATUS_6 => ResourceManager.GetString(nameof(IDS_DWG_HISTORY_STATUS_6), resourceCulture);

		internal static string IDS_DWG_HISTORY_STATUS_7 => ResourceManager.GetString(nameof(IDS_DWG_HISTORY_STATUS_7), resourceCulture);

		internal static string IDS_DWG_HISTORY_STATUS_8 => ResourceManager.GetString(nameof(IDS_DWG_HISTORY_STATUS_8), resourceCulture);

		internal static string IDS_DWG_HISTORY_STATUS_9 => ResourceManager.GetString(nameof(IDS_DWG_HISTORY_STATUS_9), resourceCulture);

		internal static string IDS_ERR_CASE_EXISTS => ResourceManager.GetString(nameof(IDS_ERR_CASE_EXISTS), resourceCulture);

		internal static string IDS_ERR_COLLECTION_ADD => ResourceManager.GetString(nameof(IDS_ERR_COLLECTION_ADD), resourceCulture);

		internal static string IDS_ERR_COLUMN_NOT_EXISTS => ResourceManager.GetString(nameof(IDS_ERR_COLUMN_NOT_EXISTS), resourceCulture);

		internal static string IDS_ERR_DWG_CANNOT_REMOVE => ResourceManager.GetString(nameof(IDS_ERR_DWG_CANNOT_REMOVE), resourceCulture);

		internal static string IDS_ERR_DWG_NEEDS_RECOVERY => ResourceManager.GetString(nameof(IDS_ERR_DWG_NEEDS_RECOVERY), resourceCulture);

		internal static string IDS_ERR_FILE_NOT_FOUND => ResourceManager.GetString(nameof(IDS_ERR_FILE_NOT_FOUND), resourceCulture);

		internal static string IDS_ERR_INCOMPATIBLE_PROJECT_FORMAT =>
			ResourceManager.GetString(nameof(IDS_ERR_INCOMPATIBLE_PROJECT_FORMAT), resourceCulture);

		internal static string IDS_ERR_INCOMPLETE_RULE => ResourceManager.GetString(nameof(IDS_ERR_INCOMPLETE_RULE), resourceCulture);

		internal static string IDS_ERR_INVALID_PATH => ResourceManager.GetString(nameof(IDS_ERR_INVALID_PATH), resourceCulture);

		internal static string IDS_ERR_NOT_LOCAL_WORKSPACE => ResourceManager.GetString(nameof(IDS_ERR_NOT_LOCAL_WORKSPACE), resourceCulture);

		internal static string IDS_ERR_PROJECT_NOT_EXISTS => ResourceManager.GetString(nameof(IDS_ERR_PROJECT_NOT_EXISTS), resourceCulture);

		internal static string IDS_ERR_PROJECT_NOT_INITALIZED => ResourceManager.GetString(nameof(IDS_ERR_PROJECT_NOT_INITALIZED), resourceCulture);

		internal static string IDS_ERR_PROPERTY_EDIT => ResourceManager.GetString(nameof(IDS_ERR_PROPERTY_EDIT), resourceCulture);

		internal static string IDS_ERR_TABLE_NOT_EXISTS => ResourceManager.GetString(nameof(IDS_ERR_TABLE_NOT_EXISTS), resourceCulture);

		internal static string IDS_ERR_UNSUPPORTED_PROJECT_VERSION =>
			ResourceManager.GetString(nameof(IDS_ERR_UNSUPPORTED_PROJECT_VERSION), resourceCulture);

		internal static string IDS_GENERAL_CATEGORY_DISPLAY_NAME =>
			ResourceManager.GetString(nameof(IDS_GENERAL_CATEGORY_DISPLAY_NAME), resourceCulture);

		internal static string IDS_PROJECT_DESCRIPTION_DISPLAY_NAME =>
			ResourceManager.GetString(nameof(IDS_PROJECT_DESCRIPTION_DISPLAY_NAME), resourceCulture);

		internal static string IDS_PROJECT_MERGE_ACQRULE => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_ACQRULE), resourceCulture);

		internal static string IDS_PROJECT_MERGE_ACQTRIGGER => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_ACQTRIGGER), resourceCulture);

		internal static string IDS_PROJECT_MERGE_SPEC => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_SPEC), resourceCulture);

		internal static string IDS_PROJECT_MERGE_SETTING => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_SETTING), resourceCulture);

		internal static string IDS_PROJECT_MERGE_COLOR => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_COLOR), resourceCulture);

		internal static string IDS_PROJECT_MERGE_DATAVIEW => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_DATAVIEW), resourceCulture);

		internal static string IDS_PROJECT_MERGE_DATAVIEW_LEVEL => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_DATAVIEW_LEVEL), resourceCulture);

		internal static string IDS_PROJECT_MERGE_ADD => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_ADD), resourceCulture);

		internal static string IDS_PROJECT_MERGE_ADD_ATTRIBUTE => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_ADD_ATTRIBUTE), resourceCulture);

		internal static string IDS_PROJECT_MERGE_ANNOTATIONSTYLE =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_ANNOTATIONSTYLE), resourceCulture);

		internal static string IDS_PROJECT_MERGE_ATTRIBUTE => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_ATTRIBUTE), resourceCulture);

		internal static string IDS_PROJECT_MERGE_AUTOGEN => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_AUTOGEN), resourceCulture);

		internal static string IDS_PROJECT_MERGE_BLOCK => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_BLOCK), resourceCulture);

		internal static string IDS_PROJECT_MERGE_CLASS => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_CLASS), resourceCulture);

		internal static string IDS_PROJECT_MERGE_COLORSTYLE => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_COLORSTYLE), resourceCulture);

		internal static string IDS_PROJECT_MERGE_COLUMN => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_COLUMN), resourceCulture);

		internal static string IDS_PROJECT_MERGE_UPDATE_COLUMN =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_UPDATE_COLUMN), resourceCulture);

		internal static string IDS_PROJECT_MERGE_CONNECTOR => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_CONNECTOR), resourceCulture);

		internal static string IDS_PROJECT_MERGE_DRAWINGCATEGORY =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_DRAWINGCATEGORY), resourceCulture);

		internal static string IDS_PROJECT_MERGE_EQUIPMENT => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_EQUIPMENT), resourceCulture);

		internal static string IDS_PROJECT_MERGE_FILEFORMAT => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_FILEFORMAT), resourceCulture);

		internal static string IDS_PROJECT_MERGE_FINISHED => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_FINISHED), resourceCulture);

		internal static string IDS_PROJECT_MERGE_GRAPHICALSTYLE =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_GRAPHICALSTYLE), resourceCulture);

		internal static string IDS_PROJECT_MERGE_IMPORTEXPORT =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_IMPORTEXPORT), resourceCulture);

		internal static string IDS_PROJECT_MERGE_PAINTERSTYLE =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_PAINTERSTYLE), resourceCulture);

		internal static string IDS_PROJECT_MERGE_PICKLIST => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_PICKLIST), resourceCulture);

		internal static string IDS_PROJECT_MERGE_PICKLIST_ITEM =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_PICKLIST_ITEM), resourceCulture);

		internal static string IDS_PROJECT_MERGE_PROJECT => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_PROJECT), resourceCulture);

		internal static string IDS_PROJECT_MERGE_PROJECT_PART =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_PROJECT_PART), resourceCulture);

		internal static string IDS_PROJECT_MERGE_PROJECTCATEGORY =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_PROJECTCATEGORY), resourceCulture);

		internal static string IDS_PROJECT_MERGE_PROJECTVARIABLE =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_PROJECTVARIABLE), resourceCulture);

		internal static string IDS_PROJECT_MERGE_REMOVE => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_REMOVE), resourceCulture);

		internal static string IDS_PROJECT_MERGE_REPORT => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_REPORT), resourceCulture);

		internal static string IDS_PROJECT_MERGE_TAGFORMAT => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_TAGFORMAT), resourceCulture);

		internal static string IDS_PROJECT_MERGE_UPDATE => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_UPDATE), resourceCulture);

		internal static string IDS_PROJECT_MERGE_UPDATE_ATTRIBUTE =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_UPDATE_ATTRIBUTE), resourceCulture);

		internal static string IDS_PROJECT_NUMBER_DISPLAY_NAME =>
			ResourceManager.GetString(nameof(IDS_PROJECT_NUMBER_DISPLAY_NAME), resourceCulture);

		internal static string IDS_PROJECT_STANDARD_DISPLAY_NAME =>
			ResourceManager.GetString(nameof(IDS_PROJECT_STANDARD_DISPLAY_NAME), resourceCulture);

		internal static string IDS_PROJECT_VERSION_DISPLAY_NAME =>
			ResourceManager.GetString(nameof(IDS_PROJECT_VERSION_DISPLAY_NAME), resourceCulture);

		internal static string IDS_PROJECT_XML_NOTFOUND => ResourceManager.GetString(nameof(IDS_PROJECT_XML_NOTFOUND), resourceCulture);

		internal static string IDS_PROJECT_XML_NOTFOUND_TITLE =>
			ResourceManager.GetString(nameof(IDS_PROJECT_XML_NOTFOUND_TITLE), resourceCulture);

		internal static string IDS_ROJECT_NAME_DISPLAY_NAME =>
			ResourceManager.GetString(nameof(IDS_ROJECT_NAME_DISPLAY_NAME), resourceCulture);

		internal static string IDS_PROJECT_MERGE_CATEGORY_TABLES =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_CATEGORY_TABLES), resourceCulture);

		internal static string IDS_PROJECT_MERGE_FAILED => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_FAILED), resourceCulture);

		internal static string IDS_PROJECT_MERGE_CATEGORY_PICKLISTS =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_CATEGORY_PICKLISTS), resourceCulture);

		internal static string IDS_PROJECT_MERGE_CATEGORY_AUTOGEN =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_CATEGORY_AUTOGEN), resourceCulture);

		internal static string IDS_PROJECT_MERGE_CATEGORY_FILEFORMATS =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_CATEGORY_FILEFORMATS), resourceCulture);

		internal static string IDS_PROJECT_MERGE_CATEGORY_PROJECTCATEGORIES =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_CATEGORY_PROJECTCATEGORIES), resourceCulture);

		internal static string IDS_PROJECT_MERGE_CATEGORY_DRAWINGCATEGORIES =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_CATEGORY_DRAWINGCATEGORIES), resourceCulture);

		internal static string IDS_PROJECT_MERGE_CATEGORY_PROJECTVARIABLES =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_CATEGORY_PROJECTVARIABLES), resourceCulture);

		internal static string IDS_PROJECT_MERGE_CATEGORY_TAGFORMATS =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_CATEGORY_TAGFORMATS), resourceCulture);

		internal static string IDS_PROJECT_MERGE_CATEGORY_IMPORTEXPORT =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_CATEGORY_IMPORTEXPORT), resourceCulture);

		internal static string IDS_PROJECT_MERGE_CATEGORY_BLOCKS =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_CATEGORY_BLOCKS), resourceCulture);

		internal static string IDS_PROJECT_MERGE_CATEGORY_ACQRULES =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_CATEGORY_ACQRULES), resourceCulture);

		internal static string IDS_PROJECT_MERGE_CATEGORY_ACQTRIGGERS =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_CATEGORY_ACQTRIGGERS), resourceCulture);

		internal static string IDS_PROJECT_MERGE_CATEGORY_DATAVIEWS =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_CATEGORY_DATAVIEWS), resourceCulture);

		internal static string IDS_PROJECT_MERGE_ACCEPT_DB => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_ACCEPT_DB), resourceCulture);

		internal static string IDS_PROJECT_MERGE_SAVE_FILE => ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_SAVE_FILE), resourceCulture);

		internal static string IDS_PROJECT_MERGE_COLUMN_ERROR =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_COLUMN_ERROR), resourceCulture);

		internal static string IDS_PROJECT_MERGE_TABLE_ERROR =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_TABLE_ERROR), resourceCulture);

		internal static string IDS_PROJECT_MERGE_COLUMN_TYPE_ERROR =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_COLUMN_TYPE_ERROR), resourceCulture);

		internal static string IDS_PROJECT_MERGE_TAGFORMAT_ERROR =>
			ResourceManager.GetString(nameof(IDS_PROJECT_MERGE_TAGFORMAT_ERROR), resourceCulture);

		internal static string IDS_PROJECT_COMPARE_DATAVIEW_NAME =>
			ResourceManager.GetString(nameof(IDS_PROJECT_COMPARE_DATAVIEW_NAME), resourceCulture);

		internal static string IDS_PROJECT_COMPARE_DATAVIEW_SCOPE =>
			ResourceManager.GetString(nameof(IDS_PROJECT_COMPARE_DATAVIEW_SCOPE), resourceCulture);

		internal static string IDS_ERROR_DOWNLOAD_DWG => ResourceManager.GetString(nameof(IDS_ERROR_DOWNLOAD_DWG), resourceCulture);

		internal static string IDS_ERROR_CHECKOUT_DWG => ResourceManager.GetString(nameof(IDS_ERROR_CHECKOUT_DWG), resourceCulture);
	}
}
