/*
 * Moves an import revision (fromRevision) into the viewer revision (toRevision) over one SQLite
 * connection: duplicated document parts are removed, cad parts the import did not touch are marked
 * with empty paths, changed part contents and newly created parts are re-pointed to toRevision,
 * the home viewpoint is reconciled, and queued content files are moved between branch folders.
 * ProcessDocumentParts fills move_contents, which MoveContentFiles consumes, so it must run first.
 * DeleteNotUpdatedDocumentCadParts assigns viewerSceneChanged outright while ProcessDocumentParts
 * only sets it true, so running the former after the latter would clear a true value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.IO;
using amazon;
using amazon.lib;
using SQLite;
using ralveto.db;
using vim;


namespace ralveto {
    using static ralveto.Utils;
	using System.Linq;

	using Exception = System.Exception;

    public partial class Project {

		#region MoveImportToViewer
		protected partial class MoveImportToViewerLogic {

			private void RemoveDuplicateDocumentParts(SQLiteConnection dbc) {
				// The casts make pt walk the first four DocumentPartType values, one duplicate
				// pass per type.
				for (int pt = 0; pt < 4; pt++) {
					Dictionary<string, List<Responce>> dups = new Dictionary<string, List<Responce>>();
					// find dups
					// --> all document parts with same external_uuid from imported scene
					var ppath = project.queryDocumentPartsExistPath(
						((DocumentPartType)pt), fromRevision
					);
					if (ppath != null) {
						var ppart = new Dictionary<int, Responce>();
						// Keeps the first path row per part_id, giving the set of parts that have
						// a path in the import.
						foreach (var rr in ppath) { // check import document parts
							if (!ppart.ContainsKey(rr.part_id))
								ppart.Add(rr.part_id, rr);
						}

						if (ppart.Count > 0) {
							// Only body-location rows whose part has an import path are grouped,
							// keyed by the part's external uuid.
							List<Responce> ploc = project.queryDocumentPartsExistLocation(
								((DocumentPartType)pt), DocumentContentType.body, fromRevision
							);
							if (ploc != null) {
								foreach (var rr in ploc) { // check import document (headers) parts
									if (ppart.ContainsKey(rr.part_id)) {
										var key = rr.part_external_uuid;
										List<Responce> value;
										if (!dups.TryGetValue(key, out value)) {
											value = new List<Responce>() { rr };
											dups.Add(key, value);
										} else {
											value.Add(rr);
										}
									}
								}
							}
						}
					}

					int dup_count = 0;
					foreach (var item in dups) {
						var resp_body = item.Value;
						if (resp_body.Count <= 1) continue;
						// After the descending sort, index 0 is kept and every later entry is
						// removed; a group of three adds 2 to dup_count.
						resp_body.Sort(DescendingSortCompareResponceNumber);

						dup_count += (resp_body.Count - 1);

						for (int ix = 1; ix < resp_body.Count; ix++) {
							var responce_body = resp_body[ix];

							bool deleted = false;
							// A duplicate is removed from fromRevision first. If its part was not
							// created there, the same removal is tried in toRevision, and a part
							// created in neither is hidden with an empty path in toRevision.
							if (responce_body.project_revision_id == fromRevision.id) {
								var dpc = dbc.Table<DocumentPartContent>().Where(row =>
								row.document_part_id == responce_body.part_id
								&& row.project_revision_id == fromRevision.id);
								foreach (var item2 in dpc)
									Project.Delete(dbc, item2);

								if (responce_body.created_project_revision_id == fromRevision.id) {
									dbc.Delete<db.DocumentPart>(responce_body.part_id);
									deleted = true;
								}
							}

							if (!deleted) {
								var dpc = dbc.Table<DocumentPartContent>().Where(row =>
								row.document_part_id == responce_body.part_id
								&& row.project_revision_id == toRevision.id);
								foreach (var item2 in dpc)
									Project.Delete(dbc, item2);

								if (responce_body.created_project_revision_id == toRevision.id) {
									dbc.Delete<db.DocumentPart>(responce_body.part_id);
									deleted = true;
								}
							}

							if (!deleted) {
								InsertEmptyPartPath(dbc, toRevision.id, responce_body.part_id, responce_body.sub_type);
							}
						}

						Log.Write("{0} dublicated for '{1}'", resp_body.Count - 1, item.Key);
					}
					Log.Write("moveImportToViewer: remove DocumentPart dublicates: {0} {1}",
						dup_count, (DocumentPartType)pt);
				}
			}

			/// <summary>
			/// Cad parts of the imported cad that exist in toRevision but have no path content in
			/// fromRevision get an empty path added to fromRevision, which ProcessDocumentParts,
			/// when run afterwards, carries into toRevision like any other import content.
			/// </summary>
			private void DeleteNotUpdatedDocumentCadParts(SQLiteConnection dbc) {
				var existcadparts = project.queryDocumentPartsExistPathByDocId(
					moveImportToViewerArgs.imported_cad_id, DocumentPartType.cad_part, toRevision);
				if (existcadparts == null) return;

				var importCadPartPaths = dbc.Table<DocumentPartContent>().Where(row =>
				row.project_revision_id == fromRevision.id && row.type == DocumentContentType.path).ToList();

				// The query is lazy and is evaluated again by Any, but it reads the list
				// materialized before the inserts, so both passes see the same parts.
				var notUpdatedCadParts = existcadparts.Where(existingItem =>
					!importCadPartPaths.Exists(importItem =>
						importItem.document_part_id == existingItem.part_id));

				foreach (var responseToDelete in notUpdatedCadParts) {
					InsertEmptyPartPath(dbc, fromRevision.id, responseToDelete.part_id, DocumentContentSubType._default);
					Log.Write("moveImportToViewer: deleting not updated CadPart : uuid = {0}", responseToDelete.external_uuid);
				}

				viewerSceneChanged = notUpdatedCadParts.Any();
			}

			/// <summary>
			/// An import content whose sub_type matches the existing one and whose bytes or local
			/// location compare equal is dropped, not moved. Otherwise any old row that lives in
			/// toRevision itself is deleted, and the import row is re-pointed to toRevision.
			/// Contents inherited from earlier revisions stay untouched.
			/// </summary>
			private void ProcessDocumentParts(SQLiteConnection dbc) {
				var document_part_contents = dbc.Table<DocumentPartContent>().Where(row =>
				  row.project_revision_id == fromRevision.id);
				foreach (var item in document_part_contents) {
					byte[] loc = ReadLocation(dbc, item);

					var existing_dp = project.queryDocumentPartExistLocation(item.document_part_id,
						item.type, toRevision);
					if (existing_dp != null) {
						if (existing_dp.sub_type == item.sub_type) {
							if (Utils.IsEquals(existing_dp.location, loc)) {
								Project.Delete(dbc, item);
								continue; // не переносим
							}
							if (loc != null) {
								var dp = dbc.Find<db.DocumentPart>(item.document_part_id);
								IContent doc_new = project.createDocumentPartContent(item, dp.type, loc);
								if (doc_new != null) {
									if (doc_new.IsLocalEquals(existing_dp.location)) {
										Project.Delete(dbc, item);
										continue; // не переносим
									}
								}
							}
						}
						if (existing_dp.project_revision_id == toRevision.id) {
							var doc_old = dbc.Find<DocumentPartContent>(existing_dp.content_id);
							Project.Delete(dbc, doc_old);
						}
					}

					item.project_revision_id = toRevision.id;
					dbc.Update(item);

					var dpitem = dbc.Find<db.DocumentPart>(item.document_part_id);
					AddChangedDocument(dpitem.external_uuid);
					if (loc != null) {
						IContent doc = project.createDocumentPartContent(item, dpitem.type, loc);
						if (doc != null) {
							// Queued for a file move when the content has no paths or its index 1
							// is not a CDE link.
							if(doc.Pathes() < 1 || !doc.IsCDELinkByIndex(1)) move_contents.Add(doc);
						}
					}

					if (dpitem.type == DocumentPartType.cad_part ||
					    dpitem.type == DocumentPartType.instance_cad_part)
						viewerSceneChanged = true;
				}//foreach

				// Parts created by the import are re-owned by toRevision so they survive outside
				// the import revision.
				var document_part = dbc.Table<db.DocumentPart>().Where(row =>
					row.created_project_revision_id == fromRevision.id);
				foreach (var item in document_part) {
					var dp = item;
					dp.created_project_revision_id = toRevision.id;
					dbc.Update(dp);
				}
			}

			/// <summary>
			/// Runs only when ChangeMetadata is enabled. The import's viewpoint is restored when
			/// toRevision has none or its own is being removed; otherwise a removed viewpoint is
			/// cleared. In the viewer branch the project property is set; elsewhere the toRevision
			/// row is written.
			/// </summary>
			private void ProcessHomeViewpoint(SQLiteConnection dbc) {
				if (project.IsEnable(Marker.OP.ChangeMetadata, true)) {
					bool remove_home_vp = !String.IsNullOrEmpty(toRevision.home_viewpoint_uuid)
						&& removes.ContainsKey(toRevision.home_viewpoint_uuid);
					// restore HomeViewPoint if it's not exist or removed
					if (!String.IsNullOrEmpty(fromRevision.home_viewpoint_uuid)
						&& (String.IsNullOrEmpty(toRevision.home_viewpoint_uuid) || remove_home_vp)) {
						if (project.currentProjectRev.branch_type == ProjectBranchType.viewer) {
							project.HomeViewPoint = project.GetViewPoint(fromRevision.home_viewpoint_uuid);
						} else {
							toRevision.home_viewpoint_uuid = fromRevision.home_viewpoint_uuid;
							dbc.Update(toRevision);
						}
					} else if (remove_home_vp) {
						if (project.currentProjectRev.branch_type == ProjectBranchType.viewer) {
							project.HomeViewPoint = null;
						} else {
							toRevision.home_viewpoint_uuid = null;
							dbc.Update(toRevision);
						}
					}
				}
			}

			/// <summary>
			/// Moves the files of the queued contents from the import branch folder to the viewer
			/// branch folder. The first failure stops the loop. After a successful move the import
			/// branch folder is deleted.
			/// </summary>
			private ResultInfo MoveContentFiles() {
				ResultInfo result = ResultInfo.Ok;
				string from_branch_folder = fromRevision.branch_folder;
				string to_branch_folder = toRevision.branch_folder;

				// Identical branch folders mean the files are already in place, so nothing is
				// moved or deleted.
				if(string.Equals(from_branch_folder, to_branch_folder)) return result;

				// Statistics are written back only for sheet contents, so the summary log covers
				// sheet contents alone.
				var contentDict = new Dictionary<string, contentNumInfo>();
				using (new Utils.LogStopwatch("move contents", null, true, false, 10)) {
					int content_pathes = 0;
					int content_pathes_NOT_Empty = 0;
					int sheet_content_count = 0;
					foreach (var item in move_contents) {
						int pathes = item.Pathes();
						content_pathes += pathes;

						bool is_sheet_content = item.GetType() == typeof(SheetContent);
						if (is_sheet_content) {
							++sheet_content_count;
							content_pathes_NOT_Empty += pathes;
						}

						string key = item.GetType().Name;
						Log.Write(GlobalConfig.LogFlag.Content,
							string.Format("moveImportToViewer: move content '{0}' [{1} pathes]", item, pathes));

						for (int ix = 0; ix < pathes; ix++) {
							// Sheet keys use the subtype name for the index, others the number,
							// for example a key ending in ".0" for index 0.
							string dictKey = is_sheet_content ? key + "." + (ContentSubtype)ix
							                                  : key + "." + ix;

							contentNumInfo info;
							// contentNumInfo must be a value type, as a missing key yields a
							// usable default; info is a copy, stored back further down.
							contentDict.TryGetValue(dictKey, out info);

							bool skip = false;
							if (item.IsEmpty(ix)) {
								info.skipped_empty++;
								skip = true;
							} else if (item.IsCDELinkByIndex(ix)) {
								info.skipped_cde++;
								skip = true;
							}
							if(!skip){
								string localPath = item.FullLocalPathByIndex(ix, from_branch_folder);
								if (string.IsNullOrEmpty(localPath)) {
									Log.Write("moveImportToViewer : from localPath == null");
									result = new ResultInfo(Result.UnexpectedError);
									// These breaks leave only the per-index loop; the result check
									// after it then stops the outer loop.
									break;
								}

								string localPathNew = item.FullLocalPathByIndex(ix, to_branch_folder);
								if (string.IsNullOrEmpty(localPathNew)) {
									Log.Write("moveImportToViewer : to localPath == null");
									result = new ResultInfo(Result.UnexpectedError);
									break;
								}

								string rel_path = project.toRelPath(localPath);
								if (File.Exists(localPath)) {
									Log.Write(GlobalConfig.LogFlag.Content,
										string.Format("  {0} : '\\{1}'", ix, rel_path));

									try {
										// An existing target is counted rather than overwritten,
										// and the source file is left in place.
										if (!File.Exists(localPathNew)) {
											Utils.TryMove(localPath, localPathNew, project.Prj4_FolderPath() + "\\");
											info.moved++;
										}
										else info.exists++;
									} catch (Exception e) {
										Log.Write(e.ToString());
										result = ResultInfo.FromException(e);
										break;
									}
								} else {
									// A missing source with an existing target counts as already
									// moved; only when both are missing does the move fail.
									if (!File.Exists(localPathNew)) {
										Log.Write(string.Format("moveImportToViewer : [{0}] : can't find file : '{1}'",
											item, rel_path));
										result = new ResultInfo(Result.UnexpectedError);
										break;
									} else info.exists++;
								}
							}

							if (is_sheet_content) contentDict[dictKey] = info;
						}// for ix

						if (!result.IsOk) {
							break;
						}
					}

					Log.Write(string.Format("total sheet contents: {0}, contents_pathes: {1}",
						sheet_content_count, content_pathes_NOT_Empty));
					foreach (var item in contentDict) {
						// Keys whose four counters are all zero are left out of the log.
						if (item.Value.exists +
						    item.Value.moved +
						    item.Value.skipped_empty +
						    item.Value.skipped_cde == 0) continue;

						Log.Write(string.Format("  '{0}' : {1}", item.Key, item.Value));
					}
				}
				// The folder is deleted only after a successful move, so files that were not moved
				// are kept. A delete error is logged but does not change the result.
				try {
					var branchFolder = Path.Combine(project.Prj4_FolderPath(), from_branch_folder);
					if (result.IsOk && Directory.Exists(branchFolder))
						Directory.Delete(branchFolder, recursive: true);
				} catch (Exception e) {
					Log.Write($"ERROR deleting branch folder : [{e}]");
				}
				return result;
			}
		}
		#endregion MoveImportToViewer

    }//class Project
}//namespace ralveto
