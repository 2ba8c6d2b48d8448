/*
 * Runs one export of the active Inventor document into a vimexp project. DoExport builds an Export
 * whose Init opens the project, creates the root scene part and wires in an InventorEntityExport
 * as the entity exporter. It then optionally exports the 3D model through Start and the sheets
 * through SheetsInv. State passes through static fields (add-in site, progress bar, project, scene
 * and sheet collection), so Init must run before Start, the VSHEETS creation or Close, and a
 * second export started before Close would overwrite them. InventorEntityExport turns documents,
 * component occurrences and surface bodies into entities carrying names, mass properties,
 * attribute sets, appearance and property sets.
 */
using Inventor;
using System;
using ralveto;
using ralveto.db;
using SharedGui.Cads;
using vim;
using amazon.lib;
using Document = Inventor.Document;

namespace Evvirel
{
	class Export
	{
		/// <summary>
		/// Static, and assigned by every constructor call, so it holds the site of the latest
		/// Export; the attribute-exporter lambda in Init reads it.
		/// </summary>
		public static ApplicationAddInSite m_appSite;

		readonly ExportArgs m_export_args;
		/// <summary>
		/// Static so that the static DoExport and Close can report progress; it is set from the
		/// constructor.
		/// </summary>
		static ProgressBar m_pb;
		/// <summary>
		/// Null until Init opens it; DoExport, Close and the VSHEETS constructor all read it.
		/// </summary>
		public static vimexp.Project project = null;
		
		/// <summary>
		/// String form of Hash.Long over the model name, used as the id of the root scene part.
		/// </summary>
		public static string docId;

		/// <summary>
		/// Assigned as a side effect of the storage factory passed to OpenProject, and later
		/// captured by the attribute-exporter lambda.
		/// </summary>
		InventorEntityExport nodesEntities = null;
		static Scene CurrentScenePart { get; set; }
		static VSHEETS vsheets;
		/// <summary>
		/// Init must come first, because VSHEETS is built from the project it opens. The 3D and
		/// sheet passes are each optional, and the sheet pass is skipped once the user cancels.
		/// Exceptions are logged and not rethrown. The finally block always makes the preview,
		/// waits for thumbnails and commits through Close(false), even after a failure. Returns
		/// whether the progress bar was canceled.
		/// </summary>
		public static bool DoExport(vim.ExportArgs export_args, ProgressBar _exportProgress, ApplicationAddInSite appSite)
		{
			using (new ralveto.Utils.LogStopwatch("DoExport"))
			{
				Export robj = new Export(appSite, export_args, _exportProgress);
				try
				{
					robj.Init();
					vsheets = new VSHEETS(project);
					if (export_args.export_params.model3d)
					{
						robj.Start();
					}

					if (export_args.export_params.sheets && !_exportProgress.isCanceled)
					{
						SheetsInv sheetsInv = new SheetsInv(appSite, _exportProgress);
						sheetsInv.Export(export_args.export_params, vsheets);
					}
					
					// Attaches the sheet collection to the project before the commit in Close,
					// even when no sheets were exported.
					project.planesExp = vsheets;
                }
                catch (Exception ex)
                {
					Log.WriteException("During DoExport exception ocurred", ex);
                }
				finally
				{
					ViewPoint.CreatePreviewPicture(appSite);
					Previews_WaitUntilFinished(_exportProgress);
					Close(false);
				}
				return m_pb.isCanceled;
			}
		}
		/// <summary>
		/// Sleeps half a second and asks the master client to call back when previews finish. It
		/// then polls the callback's flag once a second, stepping the bar by zero so the waiting
		/// message stays shown. It blocks until the callback fires.
		/// </summary>
		public static void Previews_WaitUntilFinished(ProgressBar pb)
		{
			bool finished = false;
			System.Threading.Thread.Sleep(500);
			(DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient).CmdWaitPreview(() => { finished = true; });
			while (!finished)
			{
				System.Threading.Thread.Sleep(1000);
				pb.Step(0f, PellaTia.Resources.WaitingForThumbnails, false);
			}
		}
		public static Scene GetScene()
		{
			return CurrentScenePart;
		}

		void Init()
		{
			// Cleared first so that the scene part below gets no parent node, and so that GetScene
			// returns null if Init fails before the scene exists.
			CurrentScenePart = null;
			// An unsaved document has an empty FullFileName, so its display name is used;
			// otherwise only the file-name part is kept, e.g. a path ending in Part1.ipt gives
			// Part1.ipt.
			string model_name = (string.IsNullOrEmpty(m_appSite.Application.ActiveDocument.FullFileName) ? m_appSite.Application.ActiveDocument.DisplayName : System.IO.Path.GetFileName(m_appSite.Application.ActiveDocument.FullFileName));
			
			vimexp.Project.ExportContext export_context = new vimexp.Project.ExportContext()
			{
				AuthoringToolName = "Autodesk Inventor " + m_appSite.Application.SoftwareVersion.DisplayName,
				CadModelFilePath = string.IsNullOrEmpty(m_appSite.Application.ActiveDocument.FullFileName) ? m_appSite.Application.ActiveDocument.DisplayName : m_appSite.Application.ActiveDocument.FullFileName,
				CadModelName = model_name,
				ExportArgs = m_export_args
			};

			InventorUnitAndCsInfo unitInfo = InventorUnitAndCsInfo.Create(m_appSite);

			// The factory creates the entity exporter over the project's storage and keeps it in
			// nodesEntities as well as returning it to the project.
			project = vimexp.Project.OpenProject(export_context, storage =>
			{
				return nodesEntities = InventorEntityExport.Create(storage, unitInfo);
			});

			docId = Hash.Long(model_name).ToString();

			// Root scene part with an identity transform; its attribute exporter writes the active
			// document's attributes onto whatever node id it is given.
			CurrentScenePart = new Scene(project.CreateScenePart(
				docId,
				m_appSite.Application.ActiveDocument.DisplayName,
				CurrentScenePart?.Node,
				Transform_d.CreateIdentity(),
				model_name,
				modelTag: null, modelAttsExporter: new vimexp.DefaultModelAttributesExporter(action: nodeId => { nodesEntities.ExportEntityAttributes(nodeId, m_appSite.Application.ActiveDocument); })
			), unitInfo, m_pb);

			project.nodesEntities.DoneEntity();
		}

		/// <summary>
		/// Returns Failure without touching the project when no scene exists, e.g. when Init threw
		/// early. Otherwise it finishes and closes the scene, then commits the project. A scene
		/// exception becomes InternalError. The project's own result replaces the outcome only when
		/// the scene closed Ok, so the first failure wins.
		/// </summary>
		public static ResultInfo Close(bool cancel)
		{
			using (new ralveto.Utils.LogStopwatch(cancel ? "Project.Cleanup" : "Project.Close"))
			{
				var result = new ResultInfo(Result.Failure);
				var context = GetScene();
				if (context == null)
				{
					return result;
				}
				var scene = GetScene();
				scene.Done();
				try
				{
					if (scene.Close(cancel).IsOk)
						result = ResultInfo.Ok;
				}
				catch (Exception exc)
				{
					result = new ResultInfo(Result.InternalError, exc.Message);
					cancel = true;
				}

				// Commit scenes
				project.OnProgress += new Action<float, string>(m_pb.updateCommitSceneMsg);
				m_pb.SetInfo(PellaTia.Resources.CommittingScenes);
				ResultInfo resultInfo = project.Close();
				if (result.IsOk && !resultInfo.IsOk)
					result = resultInfo;

				// A new delegate over the same method and target compares equal, so this removes
				// the handler added above.
				project.OnProgress -= new Action<float, string>(m_pb.updateCommitSceneMsg);

				return result;
			}
		}

		public Export(ApplicationAddInSite appSite, vim.ExportArgs export_args, ProgressBar pb)
		{
			m_appSite = appSite;
			m_export_args = export_args;
			m_pb = pb;
		}
		/// <summary>
		/// Sizes the progress bar, creates the view point, then exports by document type. A
		/// document of any other type exports nothing and returns Ok. An exception is only logged,
		/// and because no assignment to res completes, the method then returns Ok.
		/// </summary>
		public ResultInfo Start()
		{	
			ResultInfo res = ResultInfo.Ok;
			
			try
			{
				m_pb.Value = 0;
				m_pb.Begin("Defining 3d elements count in the model");
				m_pb.Maximum = Get3d_elements_count(m_appSite.Application.ActiveDocument);
				if (m_export_args.export_params.sheets)
				{
					// Example: with 10 referenced documents the maximum becomes 13.
					m_pb.Maximum = (int)(m_pb.Maximum * (1 + 0.3)); // прибавить 30% делений прогресса, т.к. при экспорте в модели тоже зашивается экспорт планов
				}
				m_pb.SetInfo("Start Export");

				ViewPoint.CreateViewPoint(vsheets, m_appSite);
				if (m_appSite.Application.ActiveDocument is PartDocument)
				{
					res = CurrentScenePart.ExportPartDocument(m_appSite.Application.ActiveDocument as PartDocument, m_appSite);
				}
				else if (m_appSite.Application.ActiveDocument is AssemblyDocument)
				{
					res = CurrentScenePart.ExportAssemblyDocument(m_appSite.Application.ActiveDocument as AssemblyDocument, m_appSite);
				}
				else if (m_appSite.Application.ActiveDocument is DrawingDocument)
				{
					res = CurrentScenePart.ExportDrawingDocument(m_appSite.Application.ActiveDocument as DrawingDocument, m_appSite);
				}
			}
			catch (Exception e)
			{
				Log.Write($"During Export3d exception ocurred: {e}");
			}

			return res;
		}

		/// <summary>
		/// Uses the number of documents referenced by doc as the progress total. A document with no
		/// references gives 0, and an exception is logged and also yields 0.
		/// </summary>
		static int Get3d_elements_count(Document doc)
		{
			int count = 0;

			try
			{
				count += doc.AllReferencedDocuments.Count;
			}
			catch (Exception e)
			{
				Log.Write("During Get3d_elements_count exception ocurred: ", e.ToString());
			}
			return count;
		}

	}
	// Inventor implementation of <EntityExport>
	public sealed class InventorEntityExport : vimexp.EntityExport
	{

		/// <summary>
		/// May be null, as the null-conditional calls below allow; it pushes and pops path items in
		/// step with entities.
		/// </summary>
		readonly EvvirelIdGenerator _evvirelIdGenerator;
		bool isFabricationApp = false;
		InventorUnitAndCsInfo _unitInfo;

		public InventorEntityExport(vimexp.EntityStorage storage, InventorUnitAndCsInfo unitInfo) : base(storage)
		{
			_evvirelIdGenerator = EvvirelIdGenerator.Create(storage);
			_unitInfo = unitInfo;
		}

		/// <summary>
		/// Writes the name and source file name, mass properties for assemblies only, and then
		/// every property set. Each set is grouped as "document name: set name", so sets from
		/// different documents stay apart.
		/// </summary>
		public void ExportEntityAttributes(int item_id, _Document doc)
		{
			this.storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, doc.DisplayName);
			this.storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, System.IO.Path.GetFileName(doc.FullFileName));

			if (doc is AssemblyDocument)
			{
				ExportMassProperties(((AssemblyDocument)doc).ComponentDefinition.MassProperties, item_id);
			}

			AddProperySets(doc.PropertySets, item_id, doc.DisplayName);
		}

		public void ExportEntityAttributes(int item_id, Inventor.SurfaceBody sbody)
		{
			try {
				// CreatedByFeature may throw for a body with no creating feature; the fallback
				// uses the body's own name, or Body when that name is empty.
				this.storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, sbody.CreatedByFeature.Name);
			} catch (Exception) {
				this.storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, string.IsNullOrEmpty(sbody.Name) ? "Body" : sbody.Name);
			}
			this.storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, "SurfaceBody");

			if (sbody.AttributeSets != null)
			{
				AddAttributes(sbody.AttributeSets, item_id);
			}

			// Appearance failures are swallowed, so the body still keeps its name, type and
			// attributes.
			try
			{
				if (sbody.CreatedByFeature.Appearance != null)
				{
					AddGroupProperty("Appearance Name", string.IsNullOrEmpty(sbody.CreatedByFeature.Appearance.DisplayName) ? sbody.CreatedByFeature.Appearance.Name : sbody.CreatedByFeature.Appearance.DisplayName, "Appearance", item_id);
					AddGroupProperty("Appearance Category", sbody.CreatedByFeature.Appearance.CategoryName, "Appearance", item_id);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Reuses the storage's single TempAttrib, changing the display name and value type before
		/// each AddAttribute, so each field must be set before the call that uses it. Mass is
		/// stored as a string in the document's default display mass units. Area and volume are
		/// divided by Scale squared and cubed: with Scale 10, an area of 500 becomes 5 and a volume
		/// of 5000 becomes 5.
		/// </summary>
		void ExportMassProperties(MassProperties mp, int item_id)
		{
			Application app = InventorPlugin.Instance.m_appSite.Application;
			string attrCatName = "Mass Properties";
			var an = storage.TempAttrib;
			an.category_name = null;
			an.category_display_name = attrCatName;
			an.display_name = "Mass";
			an.name = null;
			an.value_type_enum = AttribBase.ValueType.DOUBLE;
			string massValue = app.ActiveDocument.UnitsOfMeasure.GetStringFromValue(mp.Mass, app.ActiveDocument.UnitsOfMeasure.GetStringFromType(UnitsTypeEnum.kDefaultDisplayMassUnits));
			storage.AddAttribute(item_id, an, massValue);

			an.display_name = "Area";
			an.value_type_enum = AttribBase.ValueType.DOUBLE_AREA;
			storage.AddAttribute(item_id, an, mp.Area / (_unitInfo.Scale * _unitInfo.Scale));

			an.display_name = "Volume";
			an.value_type_enum = AttribBase.ValueType.DOUBLE_VOLUME;
			storage.AddAttribute(item_id, an, mp.Volume / (_unitInfo.Scale * _unitInfo.Scale * _unitInfo.Scale));

			try
			{
				// The center of gravity is written only for positive mass, after running the
				// mass-properties update command. A failure here is logged and keeps the mass,
				// area and volume already added.
				if (mp.Mass > 0.0)
				{
					app.CommandManager.ControlDefinitions["AppUpdateMassPropertiesCmd"].Execute();
					an.display_name = "Center of Gravity X";
					an.value_type_enum = AttribBase.ValueType.DOUBLE_DISTANCE;
					storage.AddAttribute(item_id, an, mp.CenterOfMass.X / _unitInfo.Scale);
					an.display_name = "Center of Gravity Y";
					an.value_type_enum = AttribBase.ValueType.DOUBLE_DISTANCE;
					storage.AddAttribute(item_id, an, mp.CenterOfMass.Y / _unitInfo.Scale);
					an.display_name = "Center of Gravity Z";
					an.value_type_enum = AttribBase.ValueType.DOUBLE_DISTANCE;
					storage.AddAttribute(item_id, an, mp.CenterOfMass.Z / _unitInfo.Scale);
				}
			}
			catch (Exception ex)
			{
				amazon.lib.Log.WriteException("UpdateMassProperties", ex);
			}
		}

		/// <summary>
		/// Mass properties and property sets share one try, so a mass failure also skips the
		/// property sets; these sets carry no document prefix.
		/// </summary>
		public void ExportEntityAttributes(int item_id, ComponentOccurrence co)
		{
			this.storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, co._DisplayName);
			this.storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, co.Type.ToString());

			try
			{
				ExportMassProperties(co.MassProperties, item_id);

				if (co.Definition.Document != null && co.Definition.Document is Document doc)
				{
					AddProperySets(doc.PropertySets, item_id);
				}
			}
			catch (Exception)
			{
			}

			try
			{
				if (co.Appearance != null)
				{
					AddGroupProperty("Appearance Name", string.IsNullOrEmpty(co.Appearance.DisplayName) ? co.Appearance.Name : co.Appearance.DisplayName, "Appearance", item_id);
					AddGroupProperty("Appearance Category", co.Appearance.CategoryName, "Appearance", item_id);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Flattens every attribute set into the Attributes group. Only string, integer and double
		/// values are kept, and the first exception stops all remaining attributes.
		/// </summary>
		void AddAttributes(AttributeSets attributes, int item_id)
		{
			try
			{
				foreach (Inventor.AttributeSet attribSet in attributes)
				foreach (Inventor.Attribute attrib in attribSet)
				{
					string grp_name = "Attributes";
					switch (attrib.ValueType)
					{
						case Inventor.ValueTypeEnum.kStringType:
							AddGroupProperty(attrib.Name, attrib.Value as String, grp_name, item_id);
							break;
						case Inventor.ValueTypeEnum.kIntegerType:
							AddGroupProperty(attrib.Name, ((int)attrib.Value).ToString(), grp_name, item_id);
							break;
						case Inventor.ValueTypeEnum.kDoubleType:
							AddGroupProperty(attrib.Name, ((double)attrib.Value).ToString(), grp_name, item_id);
							break;
					}
				}
			}
			catch (Exception ex)
			{
				Log.Write("During getting of attributes exception ocurred: {0}", ex.ToString());
			}

		}

		/// <summary>
		/// Each property value is converted to a string, and null or empty results are skipped. An
		/// exception while reading or adding a property stops all remaining sets and is logged.
		/// </summary>
		void AddProperySets(PropertySets psets, int item_id, string parent_doc = null)
		{
			try
			{
				Application app = InventorPlugin.Instance.m_appSite.Application;
				string massUnits = app.ActiveDocument.UnitsOfMeasure.MassUnits;
				string lenthUnits = app.ActiveDocument.UnitsOfMeasure.LengthUnits;
				foreach (PropertySet propertySet in psets)
				{
					string grp_name = parent_doc == null ? propertySet.DisplayName : string.Format("{0}: {1}", parent_doc, propertySet.DisplayName);

					foreach (Inventor.Property prop in propertySet)
					{
						try
						{
							if (prop.Name.Contains("Mass"))
							{
								app.ActiveDocument.UnitsOfMeasure.GetStringFromValue((double)prop.Value, app.ActiveDocument.UnitsOfMeasure.GetStringFromType(UnitsTypeEnum.kDefaultDisplayMassUnits));
							}
						}
						catch (Exception)
						{

						}

						string str = Convert.ToString(prop.Value);
						if (!string.IsNullOrEmpty(str))
						{
							AddGroupProperty(prop.DisplayName, str, grp_name, item_id);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Write("During creating Property for document exception ocurred: {0}", ex.ToString());
			}
		}
			
		public static InventorEntityExport Create(vimexp.EntityStorage storage, InventorUnitAndCsInfo unitInfo)
		{
			return new InventorEntityExport(storage, unitInfo);
		}

		/// <summary>
		/// Opens an entity, fills its attributes and pushes the matching path item; each call must
		/// be balanced by DoneEntity.
		/// </summary>
		public int StartEntity(ComponentOccurrence component)
		{
			int new_item_id = base.StartEntity();
			this.ExportEntityAttributes(new_item_id, component);
			_evvirelIdGenerator?.PushPathItemFor(new_item_id, component);
			return new_item_id;
		}

		public int StartEntity(SurfaceBody sbody)
		{
			int new_item_id = base.StartEntity();
			this.ExportEntityAttributes(new_item_id, sbody);
			_evvirelIdGenerator?.PushPathItemFor(new_item_id, sbody);
			return new_item_id;
		}

		/// <summary>
		/// Hides the base method rather than overriding it, so the path item is popped only when
		/// the call is made through an InventorEntityExport reference.
		/// </summary>
		public new void DoneEntity()
		{
			base.DoneEntity();
			_evvirelIdGenerator?.PopPathItem();
		}
	}
}
