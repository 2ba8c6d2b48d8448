/*
 * Turns user actions in the documents section into statistics records. Each public Event_ method
 * builds a JsonObject whose values are all strings and passes it to Statistics.AddStat with a
 * StatActionType; a few events send only the action type. Private helpers render bools as
 * "true"/"false" or "on"/"off" and map each enum to a fixed string, logging through Debug.LogError
 * and falling back to a default string for values they do not name. The nested builders collect
 * the parameters of a delete, export or move while it runs, and each Finish or Cancel call sends
 * one record through Event_Delete, Event_Export or Event_Move. The only shared state is the static
 * searchFilterChanged flag: SearchFilterChanged sets it and Event_Search clears it, so a search is
 * recorded at most once per filter change.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using aux;
using UnityEngine;
using vim;

namespace documents.v2
{
	public static class StatisticController
	{
		/// <summary>
		/// Static, so one flag serves every caller: a filter change made anywhere arms the next
		/// Event_Search record.
		/// </summary>
		private static bool searchFilterChanged = false;

		/// <summary> Событие открытия панели поиска (раньше называлось SheetHistory.SearchShown )
		/// </summary>
		public static void Event_Search(bool searchInsideSheets)
		{
			// Records only when SearchFilterChanged has been called since the last recorded
			// search. For example, change the filter and then open search twice: that gives one
			// record, not two.
			if (searchFilterChanged == true)
			{
				// The flag is cleared before the record is sent, so a second Event_Search call
				// without a new filter change falls through and sends nothing.
				searchFilterChanged = false;
				Statistics.AddStat(StatActionType.documents_search, "SearchInsideSheets ", GetTrueFalse(searchInsideSheets));
			}
		}

		/// <summary>
		/// Only arms the flag. Nothing is recorded until the next Event_Search call.
		/// </summary>
		public static void SearchFilterChanged()
		{
			searchFilterChanged = true;
		}

		/// <summary> Сброс выбора ЛИСТОВ по Use filter (Reset All).
		/// Запись происходит на каждый сброс в popup-е Use filter (в UserFilterPopup.cs) </summary>
		public static void Event_UseFilter_ResetAll()
		{
			// The fixed value "All" tells a reset of the whole filter apart from a single-field
			// reset, which puts the field name in this key instead.
			JsonObject jsonObj = new ();
			jsonObj["filterField"] = "All";
			jsonObj["action"] = "reset_all";
			// The second and third AddStat arguments get null and an empty tuple here and in every
			// other payload-carrying Event_ method. All of the detail travels in the JsonObject.
			Statistics.AddStat(StatActionType.documents_useFilter, null, default((string, ICollection<string>)), jsonObj);
		}

		/// <summary> Сброс выбора ПОЛЕЙ по Use filter (Reset Field).
		/// Запись происходит на каждый сброс в popup-е Use filter (в UserFilterPopup.cs) </summary>
		public static void Event_UseFilter_ResetValue(string filterField)
		{
			JsonObject jsonObj = new ();
			jsonObj["filterField"] = filterField;
			jsonObj["action"] = "reset_value";
			Statistics.AddStat(StatActionType.documents_useFilter, null, default((string, ICollection<string>)), jsonObj);
		}

		/// <summary> Выбор полей для фильтрации ЛИСТОВ в документах по Use filter.
		/// Запись происходит на каждое заполнение в popup-е Use filter (в UserFilterPopup.cs) </summary>
		public static void Event_UseFilter_FillValue(string filterField, bool selectAll, UseFilterCondition condition)
		{
			JsonObject jsonObj = new ();
			jsonObj["filterField"] = filterField;
			// Both flags are stored as strings. For example, selectAll true with condition none_of
			// gives "true" and "none_of".
			jsonObj["selectAll"] = GetTrueFalse(selectAll);
			jsonObj["action"] = "fill_value";
			jsonObj["condition"] = UserFilterConditionToString(condition);
			Statistics.AddStat(StatActionType.documents_useFilter, null, default((string, ICollection<string>)), jsonObj);
		}

		/// <summary> Событие импорта документов из файла (в старых правилах было отправлено событие import_total_sheets).
		/// Запись происходит в конце процесса, по событию из NewDocsTabController.OnSheetsReady (в конце импорта документов)
		/// </summary>
		public static void Event_ImportFromFile(bool isFinished, int importedCount)
		{
			JsonObject jsonObj = new ();
			jsonObj["isFinished"] = GetTrueFalse(isFinished);
			jsonObj["importSource"] = "file";

			// The count is stored as a string, like every value in these payloads, so 15 imported
			// sheets become "15".
			jsonObj["count"] = importedCount.ToString();
			Statistics.AddStat(StatActionType.documents_import, null, default((string, ICollection<string>)), jsonObj);
		}

		/// <summary> Событие импорта документов из Документов (в старых правилах было отправлено событие attach_sheets_from_docs).
		/// </summary>
		public static void Event_ImportFromDocs()
		{
			JsonObject jsonObj = new ();
			// Unlike the file import, this record carries neither isFinished nor count; only the
			// source tells the two kinds apart.
			jsonObj["importSource"] = "docs";
			Statistics.AddStat(StatActionType.documents_import, null, default((string, ICollection<string>)), jsonObj);
		}

		/// <summary> Собятие экспорта документов в фомате pdf или excel.
		/// Записывать нужно по событию создания документа pdf или excel.
		/// errors: 
		/// "Rights" - нету прав,
		/// </summary>
		public static void Event_Export(
			bool isFinished,
			ExportFormat format, int exportedCount,
			EnterPoint enterPoint,
			ExportIncludeIssues includeIssue, ExportPrintIssue printIssue, int pinSize,
			List<ExportErrors> errors = null)
		{
			JsonObject jsonObj = new ();
			jsonObj["isFinished"] = GetTrueFalse(isFinished);
			jsonObj["exportFormat"] = ExportFormatToString(format);
			jsonObj["count"] = exportedCount.ToString();
			jsonObj["enterPoint"] = EnterPointEnumToString(enterPoint);
			// The issue and pin keys exist only in PDF payloads. An Excel export sends just
			// isFinished, exportFormat, count and enterPoint, plus errors when there are any.
			if (format == ExportFormat.PDF)
			{
				jsonObj["includeIssues"] = ExportIncludeIssuesToString(includeIssue);
				jsonObj["printIssues"] = ExportPrintIssueToString(printIssue);
				// pinSize is written as a number only for pin output. A PDF with Pins and size 12
				// records "12", while Markups or None record the literal "None" whatever pinSize
				// holds.
				if (printIssue == ExportPrintIssue.Pins)
				{
					jsonObj["pinSize"] = pinSize.ToString();
				}
				else
				{
					jsonObj["pinSize"] = "None";
				}
			}
			// Adds the errors key only when the list has entries, so successful exports carry no
			// errors field.
			TryToFillErrors(jsonObj, errors);
			Statistics.AddStat(StatActionType.documents_export, null, default((string, ICollection<string>)), jsonObj);
		}

		/// <summary> Создание папки.</summary>
		public static void Event_AddNewFolder(bool isFinished, EnterPoint enterPoint)
		{
			JsonObject jsonObj = new ();
			jsonObj["isFinished"] = GetTrueFalse(isFinished);
			jsonObj["enterPoint"] = EnterPointEnumToString(enterPoint);
			Statistics.AddStat(StatActionType.documents_addNewFolder, null, default((string, ICollection<string>)), jsonObj);
		}

		/// <summary> Перемещение в Другую папку. 
		/// Возможные errors: "Rights" - нет прав.
		/// </summary>
		public static void Event_Move(bool isFinished, MovingSource movingSource, bool newFolderCreated, EnterPoint enterPoint, List<ExportErrors> errors = null)
		{
			JsonObject jsonObj = new ();
			jsonObj["isFinished"] = GetTrueFalse(isFinished);
			// The moving source goes under the key "way" and the created-folder flag under
			// "newFolder".
			jsonObj["way"] = MovingSourceToString(movingSource);
			jsonObj["newFolder"] = GetTrueFalse(newFolderCreated);
			jsonObj["enterPoint"] = EnterPointEnumToString(enterPoint);
			TryToFillErrors(jsonObj, errors);
			Statistics.AddStat(StatActionType.documents_move, null, default((string, ICollection<string>)), jsonObj);
		}

		/// <summary> Сохранение последовательности (сортировки). 
		/// </summary>
		public static void Event_GlobalSort(bool isFinished)
		{
			JsonObject jsonObj = new ();
			jsonObj["isFinished"] = GetTrueFalse(isFinished);
			Statistics.AddStat(StatActionType.documents_globalSort, null, default((string, ICollection<string>)), jsonObj);
		}


		/// <summary> Переименование элемента. 
		/// renamedObject - "File" or "Folder". </summary>
		public static void Event_Rename(bool isFinished, RenamedObject renamedObject, EnterPoint enterPoint)
		{
			JsonObject jsonObj = new ();
			jsonObj["isFinished"] = GetTrueFalse(isFinished);
			// The renamed item kind is stored under the key "goal", as "File" or "Folder".
			jsonObj["goal"] = RenamedObjectToString(renamedObject);
			jsonObj["enterPoint"] = EnterPointEnumToString(enterPoint);
			Statistics.AddStat(StatActionType.documents_rename, null, default((string, ICollection<string>)), jsonObj);
		}

		/// <summary> Событие открепления документов из проекта. Возможные errors: Rights - недостаточно прав.
		/// </summary>
		public static void Event_DetachFromDocs(bool isFinished, DetachSheetsFromDocsPopup.DetachedSheetContentEnum detachVersion, EnterPoint enterPoint, List<ExportErrors> errors = null)
		{
			JsonObject jsonObj = new ();
			jsonObj["isFinished"] = GetTrueFalse(isFinished);
			// The detach choice is stored under "versions", as "None", "Cached" or "Latest".
			jsonObj["versions"] = DetachedSheetContentToString(detachVersion);
			jsonObj["enterPoint"] = EnterPointEnumToString(enterPoint);
			TryToFillErrors(jsonObj, errors);
			Statistics.AddStat(StatActionType.documents_detachFromDocs, null, default((string, ICollection<string>)), jsonObj);
		}

		/// <summary> Событие обновления дат документов. 
		/// </summary>
		public static void Event_RefreshSheetDates()
		{
			// Sends the action type alone, with no JSON payload.
			Statistics.AddStat(StatActionType.documents_refreshSheetDates);
		}

		/// <summary> Удаление элемента. 
		/// Возможные errors: Rights - недостаточно прав.
		/// </summary>
		public static void Event_Delete(bool isFinished, int count, EnterPoint enterPoint, List<ExportErrors> errors = null)
		{
			JsonObject jsonObj = new ();
			jsonObj["isFinished"] = GetTrueFalse(isFinished);
			// The number of deleted items goes in as a string, the same way export and import
			// counts do.
			jsonObj["count"] = count.ToString();
			jsonObj["enterPoint"] = EnterPointEnumToString(enterPoint);
			TryToFillErrors(jsonObj, errors);
			Statistics.AddStat(StatActionType.documents_delete, null, default((string, ICollection<string>)), jsonObj);
		}

		/// <summary> Нажатие на кнопку тогла дерева папок (при показе попапа Другая папка)
		/// (в старых правилах было отправлено событие v_show_document_tree) 
		/// </summary>
		public static void Event_FolderTree(bool show)
		{
			JsonObject jsonObj = new ();
			// Visibility toggles use "on"/"off" rather than "true"/"false".
			jsonObj["show"] = GetOnOff(show);
			Statistics.AddStat(StatActionType.documents_folderTree, null, default((string, ICollection<string>)), jsonObj);
		}

		/// <summary> Отображение нижней панели (в старых правилах было отправлено событие v_show_document_info)
		/// </summary>
		public static void Event_Info(bool show)
		{
			JsonObject jsonObj = new ();
			jsonObj["show"] = GetOnOff(show);
			Statistics.AddStat(StatActionType.documents_info, null, default((string, ICollection<string>)), jsonObj);
		}

		/// <summary> Открытие представления Галлерея документов (в старых правилах было отправлено событие v_change_document_view)
		/// </summary>
		public static void Event_OpenGallery()
		{
			// Action type only, with no payload.
			Statistics.AddStat(StatActionType.documents_openGallery);
		}

		/// <summary> Добавление или удаление тегов (статистика у одного выделенного листа) (в старых правилах было отправлено событие users_edit_document)
		/// </summary>
		public static void Event_SingleTags()
		{
			// Action type only. The multi-selection case below records which tag actions were
			// done.
			Statistics.AddStat(StatActionType.documents_singleTags);
		}

		/// <summary> Добавление и/или удаление тегов (статистика у нескольких выделенных листов) (в старых правилах было отправлено событие users_edit_documents)
		/// </summary>
		public static void Event_MultipleTags(bool isFinished, TagsActions actions)
		{
			JsonObject jsonObj = new ();
			jsonObj["isFinished"] = GetTrueFalse(isFinished);
			// "Both" means tags were added and removed in the same edit.
			jsonObj["actions"] = TagsActionsToString(actions);
			Statistics.AddStat(StatActionType.documents_multipleTags, null, default((string, ICollection<string>)), jsonObj);
		}

		public static void Event_CopyAll()
		{
			// Action type only, with no payload.
			Statistics.AddStat(StatActionType.documents_copyAll);
		}

		/// <summary>
		/// When ListUtil.IsNullOrEmpty is true for the list, the payload gets no errors key at all.
		/// Otherwise each error is mapped to its name and the names are joined with commas, so two
		/// Rights errors give "Rights,Rights".
		/// </summary>
		private static void TryToFillErrors(JsonObject jsonObj, List<ExportErrors> errors)
		{
			if (ListUtil.IsNullOrEmpty(errors))
			{
				return;
			}

			jsonObj["errors"] = string.Join(",", errors.Select(ExportErrorsToString));
		}

		/// <summary>
		/// Declared as an extension method but called here as a plain static method. Returns the
		/// lowercase strings that every isFinished-style key in the payloads uses.
		/// </summary>
		private static string GetTrueFalse(this bool value)
		{
			if (value == false)
			{
				return "false";
			}
			return "true";
		}

		/// <summary>
		/// Used only for panel visibility, where "on"/"off" is recorded instead of "true"/"false".
		/// </summary>
		private static string GetOnOff(this bool value)
		{
			if (value == false)
			{
				return "off";
			}
			return "on";
		}

		/// <summary>
		/// Each condition is written as its own member name. Any other value logs an error and
		/// records "none".
		/// </summary>
		private static string UserFilterConditionToString(UseFilterCondition filterCondition)
		{
			switch (filterCondition)
			{
				case UseFilterCondition.all:
					return "all";
				case UseFilterCondition.any:
					return "any";
				case UseFilterCondition.none_of:
					return "none_of";
				case UseFilterCondition.none:
					return "none";
				default:
					Debug.LogError($"Unhandled user filter condition {filterCondition}");
					return "none";
			}
		}

		/// <summary>
		/// Same pattern as the converters below: known values return a fixed string. Anything else,
		/// such as an integer cast to the enum with no named member, logs through Debug.LogError
		/// and returns a fallback, here "Excel", so the event is still sent.
		/// </summary>
		private static string ExportFormatToString(ExportFormat format)
		{
			switch (format)
			{
				case ExportFormat.PDF:
					return "PDF";
				case ExportFormat.Excel:
					return "Excel";
			}

			Debug.LogError($"Unhandled export format {format}");
			return "Excel";
		}

		/// <summary>
		/// Unknown enter points fall back to "Toolbar", the same value as the enum's default.
		/// </summary>
		private static string EnterPointEnumToString(EnterPoint enterPoint)
		{
			switch (enterPoint)
			{
				case EnterPoint.Toolbar:
					return "Toolbar";
				case EnterPoint.Context:
					return "Context";
			}

			Debug.LogError($"Unhandled enter point {enterPoint}");
			return "Toolbar";
		}

		/// <summary>
		/// Turns the stats enum, not the PDF dialog option, into a string;
		/// StatsExportBuilder.SetIncludeIssues does the conversion from the dialog first.
		/// </summary>
		private static string ExportIncludeIssuesToString(ExportIncludeIssues exportIncludeIssues)
		{
			switch (exportIncludeIssues)
			{
				case ExportIncludeIssues.None:
					return "None";
				case ExportIncludeIssues.Currently:
					return "Currently";
				case ExportIncludeIssues.Preset:
					return "Preset";
			}

			Debug.LogError($"Unhandled export include issues {exportIncludeIssues}");
			return "None";
		}

		private static string ExportPrintIssueToString(ExportPrintIssue exportPrint)
		{
			switch (exportPrint)
			{
				case ExportPrintIssue.None:
					return "None";
				case ExportPrintIssue.Markups:
					return "Markups";
				case ExportPrintIssue.Pins:
					return "Pins";
			}

			Debug.LogError($"Unhandled export print issue {exportPrint}");
			return "None";
		}

		/// <summary>
		/// ExportErrors has a single member, so only a cast value reaches the log line. The
		/// fallback is "Rights".
		/// </summary>
		private static string ExportErrorsToString(ExportErrors exportErrors)
		{
			switch (exportErrors)
			{
				case ExportErrors.Rights:
					return "Rights";
			}

			Debug.LogError($"Unhandled export errors {exportErrors}");
			return "Rights";
		}

		/// <summary>
		/// Unknown sources fall back to "DragAndDrop".
		/// </summary>
		private static string MovingSourceToString(MovingSource movingSource)
		{
			switch (movingSource)
			{
				case MovingSource.DragAndDrop:
					return "DragAndDrop";
				case MovingSource.PopUp:
					return "PopUp";
			}

			Debug.LogError($"Unhandled moving source {movingSource}");
			return "DragAndDrop";
		}

		private static string RenamedObjectToString(RenamedObject renamedObject)
		{
			switch (renamedObject)
			{
				case RenamedObject.File:
					return "File";
				case RenamedObject.Folder:
					return "Folder";
			}

			Debug.LogError($"Unhandled renamed object {renamedObject}");
			return "File";
		}

		/// <summary>
		/// Unknown detach choices fall back to "None".
		/// </summary>
		private static string DetachedSheetContentToString(DetachSheetsFromDocsPopup.DetachedSheetContentEnum detachSheet)
		{
			switch (detachSheet)
			{
				case DetachSheetsFromDocsPopup.DetachedSheetContentEnum.None:
					return "None";
				case DetachSheetsFromDocsPopup.DetachedSheetContentEnum.Cached:
					return "Cached";
				case DetachSheetsFromDocsPopup.DetachedSheetContentEnum.Latest:
					return "Latest";
			}

			Debug.LogError($"Unhandled detached sheet content {detachSheet}");
			return "None";
		}

		/// <summary>
		/// Unknown tag actions fall back to "Both".
		/// </summary>
		private static string TagsActionsToString(TagsActions tagsAction)
		{
			switch (tagsAction)
			{
				case TagsActions.Add:
					return "Add";
				case TagsActions.Remove:
					return "Remove";
				case TagsActions.Both:
					return "Both";
			}

			Debug.LogError($"Unhandled tags actions {tagsAction}");
			return "Both";
		}


		/// <summary>
		/// Holds the parameters of a delete until it ends. count and enterPoint are fixed at
		/// construction, errors build up through AddError, and Finish or Cancel sends the record
		/// through Event_Delete.
		/// </summary>
		public class StatsDeleteBuilder
		{
			private bool isFinished;
			private EnterPoint enterPoint;
			private int count;

			private List<ExportErrors> errors;

			public StatsDeleteBuilder(int count, EnterPoint enterPoint)
			{
				this.count = count;
				this.enterPoint = enterPoint;
			}

			/// <summary>
			/// Each call sends its own record. Finish marks it finished; Cancel leaves isFinished
			/// false, so a cancelled delete is recorded with "false".
			/// </summary>
			public void Finish()
			{
				this.isFinished = true;
				SendEvent();
			}

			public void Cancel()
			{
				SendEvent();
			}

			public void AddError(ExportErrors error)
			{
				// The list is created on the first error. A builder that never gets an error
				// passes null, and the payload then has no errors key.
				if (errors == null)
				{
					errors = new List<ExportErrors>();
				}

				errors.Add(error);
			}

			private void SendEvent()
			{
				Event_Delete(isFinished, count, enterPoint, errors);
			}
		}

		/// <summary>
		/// Fields that are never set keep their defaults: count 0, includeIssues None, printIssues
		/// None, pinSize 0. For example, a PDF export finished with no setters called reports count
		/// "0", None for both issue fields and pinSize "None".
		/// </summary>
		public class StatsExportBuilder
		{
			private bool isFinished;
			private ExportFormat format;
			private int count;
			private EnterPoint enterPoint;
			private ExportIncludeIssues includeIssues;
			private ExportPrintIssue printIssues;
			private int pinSize;
			private List<ExportErrors> errors;

			public StatsExportBuilder(EnterPoint enterPoint, ExportFormat format)
			{
				this.enterPoint = enterPoint;
				this.format = format;
			}

			public void Cancel()
			{
				SendEvent();
			}

			public void Finish()
			{
				this.isFinished = true;
				SendEvent();
			}

			public void SetCount(int value)
			{
				this.count = value;
			}

			public void SetIncludeIssues(ExportToPdfOptions.IssuesIncluded value)
			{
				// Maps the PDF dialog option to the stats enum: NONE to None, CURRENT to
				// Currently, BY_PRESET to Preset. Other values log an error and give None.
				ExportIncludeIssues convert()
				{
					switch (value)
					{
						case ExportToPdfOptions.IssuesIncluded.NONE:
							return ExportIncludeIssues.None;
						case ExportToPdfOptions.IssuesIncluded.CURRENT:
							return ExportIncludeIssues.Currently;
						case ExportToPdfOptions.IssuesIncluded.BY_PRESET:
							return ExportIncludeIssues.Preset;
					}

					Debug.LogError($"Unhandled include issues : {value}");
					return ExportIncludeIssues.None;
				}

				this.includeIssues = convert();
			}

			/// <summary>
			/// MARKUPS maps to Markups. No dialog value maps to None, so None appears only when this
			/// setter is not called or the value is unmapped.
			/// </summary>
			public void SetPrintIssues(ExportToPdfOptions.IssuesFormat value)
			{
				ExportPrintIssue convert()
				{
					switch (value)
					{
						case ExportToPdfOptions.IssuesFormat.MARKUPS:
							return ExportPrintIssue.Markups;
						case ExportToPdfOptions.IssuesFormat.PINS:
							return ExportPrintIssue.Pins;
					}

					Debug.LogError($"Unhandled print issues : {value}");
					return ExportPrintIssue.None;
				}

				this.printIssues = convert();
			}

			/// <summary>
			/// Only reported when the format is PDF and printIssues is Pins; otherwise Event_Export
			/// writes "None" or leaves the key out.
			/// </summary>
			public void SetPinSize(int value)
			{
				this.pinSize = value;
			}

			public void AddError(ExportErrors error)
			{
				// Created lazily, as in StatsDeleteBuilder, so an export with no errors sends no
				// errors key.
				if (errors == null)
				{
					errors = new List<ExportErrors>();
				}

				errors.Add(error);
			}

			private void SendEvent()
			{
				// Forwards every collected field; Event_Export itself decides which of them reach
				// the payload, based on format and printIssues.
				Event_Export(isFinished, format, count, enterPoint, includeIssues, printIssues, pinSize, errors);
			}
		}

		/// <summary>
		/// With no declared constructor, new StatsMoveBuilder() also works and starts as
		/// DragAndDrop with Toolbar, the first members of those enums. The two factories set the
		/// source explicitly.
		/// </summary>
		public class StatsMoveBuilder
		{
			private bool isFinished;
			private MovingSource movingSource;
			private bool newFolderCreated;
			private EnterPoint enterPoint;
			private List<ExportErrors> errors;

			/// <summary> Перемещение перетаскиванием документов к папкам в виде</summary>
			public static StatsMoveBuilder CreateFromDragAndDrop()
			{
				// enterPoint is never set here, so drag-and-drop records report "Toolbar", the
				// default EnterPoint.
				var p = new StatsMoveBuilder();
				p.movingSource = MovingSource.DragAndDrop;
				return p;
			}

			/// <summary> Перемещение через Кнопку Другая папка на панели документов также как СКМ.
			/// Используется только для листов, груз не поддерживает перемещение по папкам на данный			
			///	момент </summary>
			public static StatsMoveBuilder CreateFromPopup(EnterPoint enterPoint)
			{
				var p = new StatsMoveBuilder();
				p.movingSource = MovingSource.PopUp;
				p.enterPoint = enterPoint;
				return p;
			}

			public void Finish()
			{
				this.isFinished = true;
				SendEvent();
			}

			public void Cancel()
			{
				SendEvent();
			}

			/// <summary>
			/// If this is never called the record carries newFolder "false".
			/// </summary>
			public void SetNewFolderCreated(bool value)
			{
				this.newFolderCreated = value;
			}

			public void AddError(ExportErrors error)
			{
				// Created on the first error, so a move with no errors passes null and sends no
				// errors key.
				if (errors == null)
				{
					errors = new List<ExportErrors>();
				}

				errors.Add(error);
			}

			private void SendEvent()
			{
				Event_Move(isFinished, movingSource, newFolderCreated, enterPoint, errors);
			}
		}

		/// <summary>
		/// The first member of each enum below is its default value, and unset builder fields
		/// report that member.
		/// </summary>
		public enum EnterPoint
		{
			Toolbar,
			Context
		}

		/// <summary>
		/// Despite the name, also used for the errors of move, delete and detach records.
		/// </summary>
		public enum ExportErrors
		{
			Rights
		}

		public enum ExportFormat
		{
			PDF,
			Excel
		}

		public enum ExportIncludeIssues
		{
			None,
			Currently,
			Preset
		}

		public enum ExportPrintIssue
		{
			None,
			Markups,
			Pins
		}

		public enum MovingSource
		{
			DragAndDrop,
			PopUp
		}

		public enum RenamedObject
		{
			File,
			Folder
		}

		public enum TagsActions
		{
			Add,
			Remove,
			Both
		}

		/// <summary>
		/// Member names match the strings UserFilterConditionToString writes, lowercase included.
		/// </summary>
		public enum UseFilterCondition
		{
			all,
			any,
			none_of,
			none
		}
	}
}
