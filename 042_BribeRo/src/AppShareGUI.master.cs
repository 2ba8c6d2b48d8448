using DorviLin;
using static DorviLin.RPC;


using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using amazon.lib;
using SharedGui;
using SharedGui.Scheduler;
using SharedGui.Scheduler.Helpers;

using SQLite;

using BribeRo.Tabs;

using static BribeRo.App;
using static DorviLin.AppCadMirror;
using static ralveto.Utils;

using Image = System.Windows.Controls.Image;

using ralveto;
using vim;
using vim.Rpc;
using ViewerRpc = vim.ViewerRpc;
using vim.SearchProto;

namespace BribeRo;

// ReSharper disable once InconsistentNaming
public partial class AppShareGUIMaster : AppMasterClient, IDirectImportSupporter, ViewerRpc.IAsyncImportSupporter
{
	#region ExportLink

	internal partial class ExportLink : ExportBase
	{
		public int OpenedViewerPeerId { get; set; } = -1;

		internal ExportLink(AppShareGUIMaster THIS, AppCadMirrorClient appCad) : base(THIS, appCad) { }

		internal readonly struct ResultExport
		{
			public readonly ResultExt resExt;
			public readonly SwitchbackLink switchbackLink;

			public bool IsOk => resExt.IsOk;

			public ResultExport(ResultExt resExt) : this(resExt, null) { }
			public ResultExport(SwitchbackLink switchbackLink) : this(new ResultExt(RPC.Result.Ok), switchbackLink) { }
			private ResultExport(ResultExt resExt, SwitchbackLink switchbackLink)
			{
				this.resExt = resExt;
				this.switchbackLink = switchbackLink;
			}
		}

#if false // repeat of ExportLink.ExecLink in AppShareGUIMaster.5.cs (the state-machine copy the link handlers call)
		internal async Task<ResultExport> ExportLinkAsync(bool collectSwitchbackLink)
		{
			Log.Write("Collect cad errors for \"" + requestCad + "\"");

			{ // check login
				var res = await TryAndRestoreLoginAsync();
				if (res == ResultRestoreLogin.Error) { return new(ResultExt.Error); }
				if (res == ResultRestoreLogin.WrongLogin) { return new(box.make(Result.Cancel, Loc._BoxText.LoginFailed, true, () => cancelSource.Cancel())); }
				if (isCancelCommunication()) { return new(box.unavilable(Result.Cancel)); }
			}

			ResultExt result = new(Result.None);

			// Whether the viewer launch needs the extra flag depends only on the host CAD app's
			// switchback support; hosts without it take the opposite path here and later fall
			// straight to LinkedScene mode in ResolveLinkingMode.
			switch (await LaunchAndFocusAppViewer(does_har_need: !vim.HostApp.IsPluginSupportSwitchbackLink(requestCad.Prj5_GetCadHostApp()), out var viewer))
			{ // run viewer
				case ResultLaunchViewer.Error:
					result = ResultExt.Error;
					return new(result);
				case ResultLaunchViewer.Canceled:
					result = new(box.make(Result.Cancel, Loc._BoxText.CanceledViewer, true, () => cancelSource.Cancel()));
					return new(result);
				case ResultLaunchViewer.Ok:
				default:
					break;
			}

			if (isCancelCommunication()) { return new(box.unavilable(Result.Cancel)); }
			var markersWindow = App.THIS.markersWindow;
			const bool showPreview = true;
			markersWindow.SetControlsState(ControlsState.Link);

			{
				switch (await markersWindow.ShowLinkAsync(viewer, this, collectSwitchbackLink, showPreview))
				{ // Switchback process
					case MarkersWindow.ResultEmptyLink.CannotWorkWithEmptyScene:
						result = new(box.make(Result.Cancel, Loc._BoxText.CannotWorkWithEmptyScene, true, () => cancelSource.Cancel()));
						return new(result);
					case MarkersWindow.ResultEmptyLink.ErrorLinkEmpty:
						result = ResultExt.Error;
						return new(result);
					case MarkersWindow.ResultEmptyLink.AttachedLinkedScene:
					case MarkersWindow.ResultEmptyLink.ErrorLink:
						result = ResultExt.Error;
						return new(result);
					case MarkersWindow.ResultEmptyLink.NewLink:
						// continue
						break;
					default: throw new ArgumentOutOfRangeException();
				}
			}

			// Always false in this method, so viewer.Close() is always called on the cancel and
			// error paths below and viewer.Launch() is never reached.
			bool viewerClosedIfError = false;
			bool askToShareSelectedPath = true;
			// Computed before the first viewer update and reused for the second update after the
			// project is created, so any change ResolveLinkingMode makes to it also reaches that
			// second call.
			State? state1 = GetStateBySwitchbackLink();
			var cadHostId = this.requestCad.Prj5_GetCadHostApp();

			{
				Log.Write("update and open");
				var res = await TryUpdateAndOpenViewer(askToShareSelectedPath, viewerClosedIfError, state1, viewer);
				if (res.isError) { return res.Result; }
				dbProjectLinkRec = res.db_projectLinkRec;
				// A missing project-link record means the scene data has to be downloaded, not
				// reused from the local database.
				DownloadSlo = dbProjectLinkRec == null;
			}

			string sceneFileName = "";
			BitmapImage bitmapImage = null;
			Log.Write("cadHostId: " + cadHostId + "; modelName: " + appCad.ModelName);

			ResultExport? linkingResult = null;
			// This may set Mode, sceneFileName, state1 and the local switchback record, or return
			// an early result that ends the export.
			ResolveLinkingMode(ref state1, ref linkingResult);
			if (linkingResult.HasValue) { return linkingResult.Value; }

			void ResolveLinkingMode(ref State? state1, ref ResultExport? result)
			{
				if (!vim.HostApp.IsPluginSupportSwitchbackLink(cadHostId))
				{
					Mode = LinkTab.Mode.LinkedScene;
					return;
				}

				using (var sw = new LogStopwatch("NEW LINKING LOGIC"))
				{
					Cads = project.Prj5_GetCadsExcludeHierarchy();
					Log.Write("Search for valid cad");
					// Only the first CAD with rights whose imported file path equals the linked
					// record's path is used; if the record is null, a CAD whose import path is
					// also null can match.
					var validCad = Cads?.FirstOrDefault(cad =>
						CheckRights(project, cad) &&
						cad?.import_local?.cad_file_path == dbProjectLinkRec?.cad_file_path
					);
					Log.Write($"validCad?.link != null: {validCad?.link != null}");
					if (validCad?.link != null)
					{
						validCad.LoadSceneHierarchyImportOnly();
						Log.Write("Hierarchy loaded");

						Mode = LinkTab.Mode.LinkedScene;
						switchbackLinkLocalRecord ??= new();

						SelectionStorageItemLIIL liil = default;
						sceneFileName = validCad.GetModelName();

						// Both sides of the comparison are lower-cased, so file names are matched
						// case-insensitively; a missing record or path becomes an empty string,
						// which is then checked by TryGetFileNameWithoutExtension.
						string linkedCadFilePath = dbProjectLinkRec?.cad_file_path?.ToLowerInvariant() ?? "";
						Log.Write("Linked file path " + linkedCadFilePath);

						string linkedCadFileName;
						// Returning here leaves Mode as LinkedScene and the local record without a
						// LIIL, and the export goes on to model positioning.
						if (!TryGetFileNameWithoutExtension(linkedCadFilePath, out linkedCadFileName))
						{
							Log.Write("Illegal linked cad file name: " + linkedCadFilePath);
							return;
						}

						// Returning true keeps the traversal going and false stops it, so only the
						// first node whose source file name matches is taken; later duplicates are
						// ignored.
						validCad.link.traverseNodes(node =>
						{
							if (string.IsNullOrWhiteSpace(node.source_name)) { return true; }

							string nodeSourceName;
							if (!TryGetFileNameWithoutExtension(node.source_name.ToLowerInvariant(), out nodeSourceName))
							{
								Log.Write("Illegal node source name: " + node.source_name);
								return true;
							}

							if (nodeSourceName != linkedCadFileName) { return true; }

							sceneFileName = node.UserName ?? node.DisplayName ?? validCad.GetModelName();
							var uniqueId = node.unique_id;
							var evvirelId = node.EvvirelId;
							// The low 32 bits of EvvirelId are kept as the instance part id;
							// GetLinkFileName masks the same way, so both must change together or
							// stored links will stop matching nodes.
							var instanceCadId = evvirelId & 0xFFFFFFFF;
							liil = new()
							{
								cad_id = (int)Hash.Int(validCad.UUID),
								entity_id = (long)evvirelId,
								instance_cad_part_id = (int)instanceCadId,
								sceneBindUniqueId = (long)uniqueId,
							};

							return false;
						});

						// All four fields zero means the traversal found no node whose source file
						// matches the linked CAD file, so the link falls back to the scene root
						// with zero instance and bind ids.
						if (liil.cad_id == 0 && liil.entity_id == 0 && liil.instance_cad_part_id == 0 && liil.sceneBindUniqueId == 0)
						{
							Log.Write($"liil is default; rootId = {validCad.link.root?.EvvirelId}");
							liil = new()
							{
								cad_id = (int)Hash.Int(validCad.UUID),
								entity_id = (long)(validCad.link.root?.EvvirelId ?? 0),
								instance_cad_part_id = 0,
								sceneBindUniqueId = 0,
							};
						}

						Log.Write($"Set SwitchbackLink {switchbackLinkLocalRecord != null}");
						switchbackLinkLocalRecord.SetLIIL(liil);
						return;
					}

					// The local switchback row is read only once; a value already loaded on an
					// earlier pass is reused without touching the database.
					if (switchbackLinkLocal == null)
					{
						var t0 = project.try_transaction_rollback(sqlc =>
						{
							// The table may not exist in older project databases, so it is queried
							// only when the schema reports columns for it; otherwise
							// switchbackLinkLocal stays null.
							if (sqlc.GetTableInfo<ralveto.db.SwitchbackLinkLocal>().Count > 0)
							{
								var linkedCadPath = dbProjectLinkRec?.cad_file_path;
								switchbackLinkLocal = sqlc.Table<
									ralveto.db.SwitchbackLinkLocal>()
									.FirstOrDefault(x => x.CadFilePath == linkedCadPath)
									;
							}
							return ResultInfo.Ok;
						});
						if (!t0.IsOk)
						{
							result = new ResultExport(new ResultExt(t0));
							return;
						}
					}

					// With no stored switchback record, collecting switchback links sends the user
					// to model positioning with a guessed mode; otherwise linking mode is cleared.
					if (switchbackLinkLocal?.SwitchbackLinkLocalRecord == null)
					{
						if (collectSwitchbackLink)
						{
							TryGetCadFromImportLocal(Cads, project, appCad.ModelName, ref Mode, ref sceneFileName);
							state1 = State.SelectModelPositioning;
							return;
						}
						Mode = LinkTab.Mode.None;
						return;
					}

					switchbackLinkLocalRecord = SwitchbackLinkLocalRecord.Deserialize(switchbackLinkLocal.SwitchbackLinkLocalRecord);
					GetModelPositioningFromSwitchbackLink(Cads, switchbackLinkLocalRecord, ref Mode, ref sceneFileName, ref positioningType);
				}
			}

			void SetPreview(BitmapImage bitmap)
			{
				bitmapImage = bitmap;
				App.THIS?.markersWindow?.LinkTab.SetPreview(bitmap);
			}

			// SetPreview keeps the chosen bitmap in the local variable as well as in the tab, so
			// later steps can see the preview the user picked.
			switch (await App.THIS.markersWindow.ShowModelPositioningAsync(this, sceneFileName, new() { bitmapSource = bitmapImage }, SetPreview))
			{
				case MarkersWindow.ResultShowModelPositioning.CreateNewLocationModel:
				case MarkersWindow.ResultShowModelPositioning.UseLocationModel:
					// Cancellation is checked only after a positioning choice is made; cancel and
					// error choices close the viewer themselves.
					if (isCancelCommunication())
					{
						if (!viewerClosedIfError) { viewer.Close(); }
						result = new(box.unavilable(Result.Cancel));
						return new(result);
					}
					else
					{
						will_be_created_evvirel_positioning = true;
						break;
					}
				case MarkersWindow.ResultShowModelPositioning.Cancel:
					if (!viewerClosedIfError) { viewer.Close(); }
					return new(box.make(Result.Cancel, Loc._BoxText.CanceledViewer, true, () => cancelSource.Cancel()));
				case MarkersWindow.ResultShowModelPositioning.ErrorLinkedFile:
				case MarkersWindow.ResultShowModelPositioning.NotFound:
				default:
					if (!viewerClosedIfError) { viewer.Close(); }
					result = ResultExt.Error;
					return new(result);
			}

			ResultGetProjectTitleAndPreview resultGetTitleAndPreview = default;
			if (isCancelCommunication()) { return new(box.unavilable(Result.Cancel)); }
			// showPreview is a constant true, so this branch is always taken and the fromScene
			// route below is never reached.
			if (showPreview ||
				this.switchbackLink?.Id == null && this.Mode == LinkTab.Mode.LinkedScene
				)
			{ // Switchback: get title NEED for scenefile
				Log.Write("__route GetProjectTitleAndPreview");
				const bool loadPreview = false;
				resultGetTitleAndPreview = await App.THIS.markersWindow.GetProjectTitleAndPreviewAsync(new LinkCollabPage.ConvertToCreateProjectJ { Mode = this.Mode }, loadPreview);
				if (isCancelCommunication()) { return new(box.unavilable(Result.Cancel)); }
				switch (resultGetTitleAndPreview.result)
				{
					case Result.Ok:
						break;
					// A title error here reopens the link step in the mode the page reports and,
					// if a new link results, asks for the title again once; a second error ends
					// the export.
					case Result.Error:
						var link = resultGetTitleAndPreview.linkCollabPage;
						TaskCompletionSource<MarkersWindow.ResultShowLink> tcs = new();
						TaskCompletionSource<MarkersWindow.ResultEmptyLink> tcsEmptyLink = new();
						var window = App.THIS.markersWindow;
						if (link?.ModeModels == LinkTab.Mode.LinkedScene)
						{
							window.LinkTab.StartSwitchBack(tcs, link, viewer);
						}
						else if (link?.ModeModels == LinkTab.Mode.UseThisModelsCoordinates)
						{
							window.LinkTab.StartModelPositioning(tcs, link, viewer);
						}
						else
						{
							window.LinkTab.StartEmptyLink(tcsEmptyLink, link, viewer);
						}

						if (isCancelCommunication()) { return new(box.unavilable(Result.Cancel)); }
						const bool showPreview_ = false;
						window.SetControlsState(ControlsState.Link);
						switch (await window.ShowLinkAsync(viewer, this, collectSwitchbackLink, showPreview_))
						{ // Switchback process
							case MarkersWindow.ResultEmptyLink.CannotWorkWithEmptyScene:
								result = new(box.make(Result.Cancel, Loc._BoxText.CannotWorkWithEmptyScene, true, () => cancelSource.Cancel()));
								return new(result);
							case MarkersWindow.ResultEmptyLink.ErrorLinkEmpty:
								result = ResultExt.Error;
								return new(result);
							case MarkersWindow.ResultEmptyLink.AttachedLinkedScene:
							case MarkersWindow.ResultEmptyLink.ErrorLink:
								result = ResultExt.Error;
								return new(result);
							case MarkersWindow.ResultEmptyLink.NewLink:
								resultGetTitleAndPreview = await App.THIS.markersWindow.GetProjectTitleAndPreviewAsync(new LinkCollabPage.ConvertToCreateProjectJ { Mode = this.Mode }, loadPreview);
								if (isCancelCommunication()) { return new(box.unavilable(Result.Cancel)); }
								switch (resultGetTitleAndPreview.result)
								{
									case Result.Ok:
										break;
									case Result.Error:
									default:
										result = ResultExt.Error;
										return new(result);
								}
								break;
							default: throw new ArgumentOutOfRangeException();
						}
						break;
					default:
						if (isCancelCommunication())
						{
							return new(box.unavilable(Result.Cancel));
						}
						else
						{
							result = ResultExt.Error;
							return new(result);
						}
				}
			}
			else
			{ // Model positioning: get title NEED for scenefile
				Log.Write("__route GetProjectTitleAndPreview fromScene === true");
				const bool loadPreview = false;
				resultGetTitleAndPreview = await App.THIS.markersWindow.GetProjectTitleAndPreviewAsync(new LinkCollabPage.ConvertToCreateProjectJ { Mode = this.Mode }, loadPreview, fromScene: true);
				if (isCancelCommunication()) { return new(box.unavilable(Result.Cancel)); }
				switch (resultGetTitleAndPreview.result)
				{
					case Result.Ok:
						break;
					case Result.Error:
						result = ResultExt.Error;
						return new(result);
					default:
						return new(ResultExt.Error);
				}
			}

			GetProjectTitleAndPreviewJ getProjectTitleAndPreviewJ = new(resultGetTitleAndPreview.projectTitle, mode: this.Mode);
			if (viewerClosedIfError) { viewer.Launch(); }
			App.THIS.markersWindow.SetControlsState(ControlsState.CreateProject);

			// Every analysis result is accepted, including the error ones; only an unknown value
			// throws.
			switch (App.THIS.markersWindow.LinkTab.ModelPositioningTabBody.AnalyseAndFillGraph())
			{
				case AssetsAnalyzerTab.ResultSearchType.ErrorNoModel3dSelected:
					break;
				case AssetsAnalyzerTab.ResultSearchType.ErrorModel3dNotFounded:
					break;
				case AssetsAnalyzerTab.ResultSearchType.ErrorAssetsBroken:
					break;
				case AssetsAnalyzerTab.ResultSearchType.ErrorModel3dNotSelectedCorrectly:
					break;
				case AssetsAnalyzerTab.ResultSearchType.ErrorLinksBroken:
					break;
				case AssetsAnalyzerTab.ResultSearchType.ProjectRightsChanged:
					break;
				case AssetsAnalyzerTab.ResultSearchType.Ok:
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			var (positionings, selectionPositioningType, coordinates, source, isImportEnabled) = App.THIS.markersWindow.LinkTab.ModelPositioningTabBody.GetSettings();

			// The operation type is built up from flags: select and create can both be added, then
			// a scene-type marker taken from BimName.
			var type_positioningJ = OperationType.Undefined;
			if (selectionPositioningType.HasFlag(PositioningLinkType.SelectFromExist))
			{
				type_positioningJ = type_positioningJ.Append(OperationType.SelectOne);
			}

			if (selectionPositioningType.HasFlag(PositioningLinkType.CreateNewItem))
			{
				type_positioningJ = type_positioningJ.Append(OperationType.Create);
			}

			type_positioningJ = this.BimName switch
			{
				NameGenerator.CaldatorScene2D => type_positioningJ.Append(OperationType.RevS2D),

				NameGenerator.CaldatorScene3D => type_positioningJ.Append(OperationType.RevS3D),

				_ => type_positioningJ
			};

			LinkPositioningItem positioning_linkJ = default;

			switch (source)
			{
				// CurrentModel is logged as unexpected and leaves positioning_linkJ at its default
				// value, which is still passed on if the positioning type asks for it.
				case PositioningSettingsSource.CurrentModel:
					Log.Error("Linking should not have 'CurrentModel' option");
					break;

				case PositioningSettingsSource.Import:
					positioning_linkJ = new LinkPositioningItem
					{
						id = dbProjectLinkRec?.link_id ?? Int32.MinValue,
						include_coordinates = coordinates == LayeringCoordinatesType.IncludeSharedCoordinates,
						parent_uuid = positioningType.IsSwitchbackLinks() ? switchbackLink?.Id : null,
						type_source = TypeSource.importJ,
						import_evvirel_scene = switchbackLinkLocalRecord
					};
					// A move rule on the title result means a switchback placement: the bottom
					// center is taken from the rule target, and RSA is added only when no
					// switchback link id exists yet.
					if (getProjectTitleAndPreviewJ.switchbackLinkLight?.MoveRule.IsExists() == true)
					{ // Switchback
						var rule = getProjectTitleAndPreviewJ.switchbackLinkLight.MoveRule;
						var type_positioning = type_positioningJ;

						if (switchbackLink?.Id == null)
						{
							type_positioning = type_positioning.Append(OperationType.RSA);
						}

						positioning_linkJ.vim_bim = new()
						{
							file_md5 = currentFileMd5,
							file_name = dbProjectLinkRec?.cad_file_path,
							ip_address = vim.AssemblyRights.ComputerNameL,
							plugin_args = null,
							session_id = makeSessionId(),
							type_op = type_positioning,
							esoterica = "Link",

							position_scene_setting = new()
							{
								applayer = ApplayerJ.Load,

								type_position = PositionTypeJ.Local,

								parent_legend_uuid = positioningType.IsSwitchbackLinks() ? switchbackLink?.Id ?? "Invalid Switchback" : null,

								bottom_center = rule.target.GeometryPoint
							}
						};
					}
					else
					{ // imported link, not Switchback
						positioning_linkJ.type_positioning = type_positioningJ;
						positioning_linkJ.upload_data_glb = null;
					}
					break;

				case PositioningSettingsSource.Library:
					positioning_linkJ = new LinkPositioningItem
					{
						id = dbProjectLinkRec?.link_id ?? Int32.MinValue,
						include_coordinates = coordinates == LayeringCoordinatesType.IncludeSharedCoordinates,
						parent_uuid = positioningType.IsSwitchbackLinks() ? switchbackLink?.Id : null,
						type_source = TypeSource.libraryJ,
						type_positioning = type_positioningJ,
						local_model_path = appCad.Prj5_GetCadHostApp().IsSupportSwitchbackLink() ? appCad.ModelName : null,
						type_scene = App.THIS.markersWindow.LinkTab.ModelPositioningTabBody.poi.EvvirelName.ToLower() switch
						{
							NameGenerator.CaldatorScene2D => TypeSceneJ.Scene2d,
							NameGenerator.CaldatorScene3D => TypeSceneJ.Scene3d,
							_ => TypeSceneJ.Undefined
						}
					};
					break;
			}

			#region STEP 1 Create project
			{
				Log.Write("__route CreateProject");
				const bool creating = true;
				var res = await CreateProjectAsync
				(
					null,
					getProjectTitleAndPreviewJ,
					modeModels: null,
					externalProjectId: null,
					user_email: UserState.email,
					creating: creating,
					append: false,
					local_files: new LocalFilesJ
					{
						files = new[] { appCad.ModelName },
						positionings = positioningType.IsSwitchbackLinks() || (positioningType.IsModelCopy())
							? new[] { positioning_linkJ }
							: null,
						project_token = this.TryGetProjectToken(),
						upload_location = null,
					},
					localProjectId: null
				);

				// A result value not listed here falls through and the export continues as if
				// creation had succeeded.
				switch (res.result)
				{
					case ResultCreateProject.Result.Ok:
						break;

					case ResultCreateProject.Result.Error:
						result = ResultExt.Error;
						return new(result);

					case ResultCreateProject.Result.ErrorStructure:
						result = new(box.make(Result.Cancel, Loc._BoxText.ErrorSceneIsCorrupted, true, () => cancelSource.Cancel()));
						return new(result);

					case ResultCreateProject.Result.Cancel:
						result = new(box.make(Result.Cancel, Loc._BoxText.CanceledUser, true, () => cancelSource.Cancel()));
						return new(result);

					case ResultCreateProject.Result.ErrorOtherUserAlreadyStarted:
						result = new(box.make(Result.Cancel, Loc._BoxText.ErrorOtherUserAlreadyStarted, true, () => cancelSource.Cancel()));
						return new(result);
				}

				// The creating user is recorded as owner of the new link whenever the server
				// returned a link id.
				if (res.projectLinkRec?.link_id is not null)
				{
					project.Prj5_SetRoleCreator(res.projectLinkRec.link_id, roles: ralveto.db.Role.Owner);
				}
			}
			#endregion

			if (isCancelCommunication()) { return new(box.unavilable(Result.Cancel)); }

			{
				Log.Write("STEP 2  select");
				// The viewer is updated again after creation so it picks up the new link record,
				// and DownloadSlo is recomputed from that record.
				var res = await TryUpdateAndOpenViewer(askToShareSelectedPath, viewerClosedIfError: false, state1, viewer);
				if (res.isError) { return res.Result; }
				dbProjectLinkRec = res.db_projectLinkRec;
				DownloadSlo = dbProjectLinkRec == null;
			}

			// result is still Result.None at this point, since the success paths above never
			// assign it, so ResultExport.IsOk depends on how ResultExt treats None.
			return new(result);
		}

		/// <summary>
		/// The first CAD the user can edit or create 2D content on, whose import path contains the
		/// model name, decides the mode: AlignWithExistingModel and its model name if one is found,
		/// otherwise UseThisModelsCoordinates with sceneFileName unchanged.
		/// </summary>
		private static bool TryGetCadFromImportLocal
			(IEnumerable<Project.Cad> cads, Project project, string modelName,
							ref LinkTab.Mode mode, ref string sceneFileName)
		{
			var validCad = cads.FirstOrDefault(cad =>
				(project.IsEnableEdit(cad) || project.IsEnableCreate2d(cad)) &&
				cad?.import_local?.cad_file_path?.Contains(modelName) == true
			);

			if (validCad == null)
			{
				mode = LinkTab.Mode.UseThisModelsCoordinates;
				return false;
			}

			mode = LinkTab.Mode.AlignWithExistingModel;
			sceneFileName = validCad.GetModelName();
			return true;
		}
#endif

		/// <summary>
		/// This is the reverse of the lookup in ExportLinkAsync: a node matches only when its id,
		/// masked instance id and unique id all equal the LIIL. Without a match the CAD's own model
		/// name is returned.
		/// </summary>
		private static string GetLinkFileName(SelectionStorageItemLIIL liil, Project.Cad cad)
		{
			string linkFileName = cad.GetModelName();

			cad.link.traverseNodes(node =>
			{
				var uniqueId = node.unique_id;
				var evvirelId = node.EvvirelId;
				var instanceCadId = evvirelId & 0xFFFFFFFF;
				if (
					liil.entity_id == (long)evvirelId &&
					liil.instance_cad_part_id == (int)instanceCadId &&
					liil.sceneBindUniqueId == (long)uniqueId
				)
				{
					linkFileName = node.UserName ?? node.DisplayName ?? cad.GetModelName();
					return false; // OBJECT FOUNDED; STOP ENUMERATION
				}
				return true;
			});
			return linkFileName;
		}
	}
	#endregion ExportLink
}
