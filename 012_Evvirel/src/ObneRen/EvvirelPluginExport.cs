/*
 * Connects a Tekla Structures plugin to the shared service client and applies view states coming
 * back from it. DefineInput shows a form and stores the chosen action in a static field, which Run
 * later reads to start an export, to activate issue tracking, or to build a new-issue request. The
 * request is built from the first visible view's snapshot, camera and section planes, plus the
 * selected parts encoded as LIILS storage. OnShowMarker and OnIssue2DShow go the other way: they
 * set the Tekla camera, clip planes and selection, or open a drawing. ExternalPsParser reads a
 * property-set XML file into definitions grouped by value type.
 */
using amazon.lib;
using DorviLin;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Tekla.Structures;
using Tekla.Structures.Drawing;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;
using Tekla.Structures.Model.UI;
using Tekla.Structures.Plugins;
using Evvirel;
using ralveto.DataModels;
using vim;
using Model = Tekla.Structures.Model.Model;
using ModelObjectSelector = Tekla.Structures.Model.UI.ModelObjectSelector;
using View = Tekla.Structures.Model.UI.View;

namespace ObneRen
{
    /// <summary>
    /// Static fields carry state between calls: DefineInput sets m_user_action and m_evvirel_form,
    /// and Run reads the action and creates TeklaPlugin once, reusing it afterwards.
    /// </summary>
    [Plugin("ObneRen")]
    [PluginUserInterface("ObneRen.EvvirelForm")]
    public class EvvirelPluginExport : PluginBase
    {
        public static Evvirel.TeklaPlugin TeklaPlugin;
        public static UserAction m_user_action;
        public static EvvirelForm m_evvirel_form;

        private void InsertSelectedObjectsIntoMarker(vim.SMarker marker)
        {
        }

        /// <summary>
        /// Hiding or isolating takes effect only when ApplySelection found at least one object;
        /// Hide maps to temporarily hidden and every other operation to temporarily invisible.
        /// </summary>
        private void ApplyIsolate(List<vim.Switchback.Entity> selections, View active_view, vim.Switchback.VisualOperation vo)
        {
            if (ApplySelection(selections, active_view))
            {
                Operation.ShowOnlySelected(vo == vim.Switchback.VisualOperation.Hide
                    ? Operation.UnselectedModeEnum.TEMPORARILY_HIDDEN
                    : Operation.UnselectedModeEnum.TEMPORARILY_INVISIBLE);
            }
        }

        /// <summary>
        /// Clears the current selection first, so a null or unmatched list leaves nothing selected
        /// and returns false.
        /// </summary>
        private bool ApplySelection(List<vim.Switchback.Entity> selections, View active_view)
        {
            ResetSelection();
            if (selections is not null)
            {
                Model model = new();
                ArrayList arrayList = new();
                List<Identifier> identifiers = new();
                foreach (vim.Switchback.Entity entity_item in selections)
                {
                    // Each AuthoringToolId is tried first as an IFC GUID converted to a
                    // System.Guid, and then used unchanged as a Tekla identifier if that finds
                    // nothing.
                    Evvirel.IfcGloballyUniqueId ifc_global_id = new(entity_item.AuthoringToolId);
                    System.Guid global_id = Evvirel.IfcGuidConversion.ConvertIfcGuidToSystemGuid(ifc_global_id);
                    Identifier identifier = new(global_id.ToString());
                    ModelObject model_object = model.SelectModelObject(identifier);
                    if (model_object is not null)
                    {
                        arrayList.Add(model_object);
                        continue;
                    }
                    identifier = new Identifier(entity_item.AuthoringToolId);
                    model_object = model.SelectModelObject(identifier);
                    if (model_object is not null)
                    {
                        arrayList.Add(model_object);
                    }
                }
                if (arrayList.Count > 0)
                {
                    ModelObjectSelector modelObjectSelector = new();
                    modelObjectSelector.Select(arrayList);
                    model.CommitChanges();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Selecting an empty list and committing leaves no objects selected in the model.
        /// </summary>
        private void ResetSelection()
        {
            Model model = new();
            ModelObjectSelector modelObjectSelector = new();
            ArrayList arrayList = new();
            modelObjectSelector.Select(arrayList);
            model.CommitChanges();
        }

        /// <summary>
        /// Deletes every clip plane of the view, ignoring each Delete result.
        /// </summary>
        private void RemoveClipPlanes(View view)
        {
            // clear
            ClipPlaneCollection clip_planeses = view.GetClipPlanes();
            if (clip_planeses.Count > 0)
            {
                System.Collections.IEnumerator emu = clip_planeses.GetEnumerator();
                while (emu.MoveNext())
                {
                    if (emu.Current is ClipPlane clip_plane)
                    {
                        _ = clip_plane.Delete();
                    }
                }
            }
        }

        /// <summary>
        /// Turns each plane into a clip plane by swapping axes (x, y, z) to (x, z, -y) and placing
        /// it at normal * dist * scale. For example, normal (0, 0, 1), dist 2 and scale 1000 give
        /// up vector (0, 1, 0) and location (0, 2000, 0). An exception is logged and stops the
        /// remaining planes from being inserted.
        /// </summary>
        private void ApplySectionBox(List<vim.SPlane5> sectioncuts, View active_view, double scale)
        {
            try
            {
                if (sectioncuts is not null)
                {
                    foreach (vim.SPlane5 section_cut in sectioncuts)
                    {
                        ClipPlane clipPlane = new()
                        {
                            UpVector = new Vector()
                            {
                                X = section_cut.normal.x,
                                Y = section_cut.normal.z,
                                Z = -section_cut.normal.y
                            },
                            Location = new Point()
                            {
                                X = section_cut.normal.x * section_cut.dist * scale,
                                Y = section_cut.normal.z * section_cut.dist * scale,
                                Z = -section_cut.normal.y * section_cut.dist * scale
                            },
                            View = active_view
                        };
                        _ = clipPlane.Insert();
                    }
                }
            }
            catch (System.Exception ex)
            {
                SLog.Write("On ApplySectionBox exception: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Closes the active drawing and then opens the sheet found by GUID; an unknown GUID is
        /// only logged, and a request without a sheet does nothing.
        /// </summary>
        public void OnIssue2DShow(vim.Switchback.From2d_Request request)
        {
            if (request.Sheet is not null)
            {
                DrawingHandler drawingHandler = new();
                Drawing drawing = Sheets.GetSheetByGUID(request.Sheet.guid, drawingHandler);
                if (drawing is not null)
                {
                    _ = drawingHandler.CloseActiveDrawing();
                    _ = drawingHandler.SetActiveDrawing(drawing);
                }
                else
                {
                    SLog.Write("OnIssue2DShow : Sheet with GUID {0} not found", request.Sheet.guid);
                }
            }
        }

        /// <summary>
        /// Acts only when the request has a camera and a 3D view is open; the unit scale from
        /// TeklaUnitInfo converts incoming positions and section distances into model units.
        /// </summary>
        public void OnShowMarker(vim.Switchback.From3d_Request request, bool isClash_detection = false)
        {
            double unit = new TeklaUnitInfo().Scale; // M

            if (request.CommonArgs.Camera is not null)
            {
                vim.Switchback.CameraSwitchback camera = request.CommonArgs.Camera;
                View open_view = ViewPoints.GetOpened_3DView();
                if (open_view is not null)
                {
                    ViewCamera live_camera = new()
                    {
                        View = open_view
                    };
                    live_camera.Select();

                    // Camera vectors are mapped from (x, y, z) to (-x, -z, y), which is the
                    // sign-flipped form of the clip-plane mapping in ApplySectionBox.
                    live_camera.DirectionVector = new Vector()
                    {
                        X = -camera.Forward.x,
                        Y = -camera.Forward.z,
                        Z = camera.Forward.y
                    };
                    live_camera.UpVector = new Vector()
                    {
                        X = -camera.Up.x,
                        Y = -camera.Up.z,
                        Z = camera.Up.y
                    };

                    // For example, position (1, 2, 3) with a unit scale of 1000 becomes (-1000,
                    // -3000, 2000).
                    live_camera.Location = new Point()
                    {
                        X = -camera.Position.x * unit,
                        Y = -camera.Position.z * unit,
                        Z = camera.Position.y * unit
                    };

                    // A zero scale, which cannot be used as a zoom, is replaced by 100.
                    live_camera.ZoomFactor = camera.ViewToWorldScale == 0
                        ? 100
                        : camera.ViewToWorldScale;

                    // Clear clips and draw new ones
                    RemoveClipPlanes(open_view);
                    ApplySectionBox(request.CommonArgs.SectionCuts, open_view, unit);

                    // Select only selects objects; Hide and Isolate also change the visibility of
                    // everything else; any other operation leaves the selection untouched.
                    if (request.VisualOperation == vim.Switchback.VisualOperation.Select)
                    {
                        _ = ApplySelection(request.Selected, open_view);
                    }
                    else if (request.VisualOperation == vim.Switchback.VisualOperation.Hide
                        || request.VisualOperation == vim.Switchback.VisualOperation.Isolate)
                    {
                        ApplyIsolate(request.Selected, open_view,
                            (vim.Switchback.VisualOperation)request.VisualOperation);
                    }

                    // Render
                    live_camera.Modify();
                    live_camera.Modify();
                }
            }
        }

        /// <summary>
        /// Builds the request from the first visible view: a snapshot, the camera and the section
        /// planes when a view exists, and the selection operations in all cases. It returns true on
        /// every path; after a caught exception, result may be null or only partly filled.
        /// </summary>
        private bool TryCreateNewIssueRequest(vim.SwitchbackLink switchbackLink, out vim.Switchback.ToIssue_Request result)
        {
            SLog.Write("CreateNewIssueRequest");

            result = null;
            try
            {
                ScreenCapture screenCapture = new();
                View active_view = null;
                ModelViewEnumerator modelViewEnumerator = ViewHandler.GetVisibleViews();
                while (modelViewEnumerator.MoveNext())
                {
                    View current_view = modelViewEnumerator.Current;
                    if (current_view is not null)
                    {
                        active_view = current_view;
                        break;
                    }
                }

                result = new vim.Switchback.ToIssue_Request
                {
                    CadHostAppId = (int)HostApp.Id.TEKLA,
                    Guid = System.Guid.NewGuid().ToString(),
                    Version = 1,
                    Snapshot = active_view is not null ? screenCapture.CaptureWindow(active_view) : null,
                    VisualOperations = CreateVisualOperations(switchbackLink),
                    SwitchbackLink = switchbackLink
                };

                if (active_view is not null)
                {
                    CameraTransform5 camera_info = ViewPoints.toCamera(active_view);
                    result.Camera = new vim.Switchback.CameraSwitchback
                    {
                        Type = camera_info.type,
                        Position = new vim.Vector3d {
                            x = (double) (float) camera_info.position.x,
                            y = (double) (float) camera_info.position.y,
                            z = (double) (float) camera_info.position.z
                        },
                        Forward = camera_info.forward,
                        Up = camera_info.up,
                        FieldOfView = camera_info.fov,
                        ViewToWorldScale = camera_info.viewToWorldScale
                    };
                    result.SectionCuts = ViewPoints.ExportSections(active_view);
                }
            }
            catch (Exception e)
            {
                SLog.Write("On Switchback rom Tekla to Evvirel, From2d exception: {0}", e.ToString());
            }

            return true;
        }

        /// <summary>
        /// Returns null when the model is not connected or the selection enumerator does not select
        /// instances; otherwise it returns one operation that holds the LIILS items of the selected
        /// Part objects.
        /// </summary>
        private List<vim.SearchProto.VisualOperation> CreateVisualOperations(vim.SwitchbackLink switchbackLink)
        {
            Evvirel.LIILS.ISelectionStorageItemLIILSProviderFactory
                <Evvirel.LIILS.TEKLA.SwitchbackLinkData, Tekla.Structures.Identifier> liils_provider = new Evvirel.LIILS.TEKLA.ProviderFactory();

            List<vim.SearchProto.SelectionStorageItemLIILS> list = new();

            Model model = new();
            // The CAD id is the model file name without its extension, and it is paired with the
            // link in every LIILS item.
            string cad_fullid = System.IO.Path.GetFileNameWithoutExtension(model.GetInfo().ModelName);
            if (model.GetConnectionStatus())
            {
                ModelObjectEnumerator selectedObjects = new ModelObjectSelector().GetSelectedObjects();
                if (!selectedObjects.SelectInstances)
                {
                    return null;
                }

                Evvirel.LIILS.TEKLA.SwitchbackLinkData value = new(switchbackLink, cad_fullid);
                while (selectedObjects.MoveNext())
                {
                    if (selectedObjects.Current is Tekla.Structures.Model.Part)
                    {
                        list.Add(liils_provider.From(value, selectedObjects.Current.Identifier).Get());
                    }
                }

                // The count field and the hash are both derived from this serialized list, so they
                // always describe the same bytes that are stored.
                byte[] bytes = vim.SearchProto.SelectionStorageItemsLIILS.SerializeToBytes(new vim.SearchProto.SelectionStorageItemsLIILS()
                {
                    items = list
                });

                return new List<vim.SearchProto.VisualOperation>
                {
                    new vim.SearchProto.VisualOperation
                    {
                        selection = new vim.SearchProto.SmartSelectionCondition
                        {
                            items = new List<vim.SearchProto.Condition>
                            {
                                new vim.SearchProto.Condition
                                {
                                    selection_cond = new vim.SearchProto.SelectionCondition
                                    {
                                        operaion = 0,
                                        storage_slot = new vim.SearchProto.SelectionStorageSlot()
                                        {
                                            storage_format = (int)vim.SearchProto.SelectionStorageFormat.LIILS,
                                            count = list.Count,
                                            storage = bytes,
                                            storage_hash = (long) Hash.Long( bytes )
                                        }
                                    }
                                }
                            }
                        }
                    }
                };
            }

            return null;
        }

        /// <summary>
        /// Copies the three identifying fields of a LIIL into a permanent CAD part id.
        /// </summary>
        private static ralveto.Project.PermanentInstanceCadPartId CreatePermanentIdFromLIIL(
            vim.SearchProto.SelectionStorageItemLIIL liil)
        {
            return new()
            {
                cad_id = liil.cad_id,
                instance_cad_part_id = liil.instance_cad_part_id,
                sceneBindUniqueId = liil.sceneBindUniqueId
            };
        }

        /// <summary>
        /// Closes any form left from an earlier call, ignoring failures, and then shows a new one
        /// modally; the action is read only after the dialog closes. No inputs are defined.
        /// </summary>
        public override List<InputDefinition> DefineInput()
        {
            if (m_evvirel_form is not null)
            {
                try
                {
                    m_evvirel_form.Close();
                    m_evvirel_form = null;
                }
                catch (Exception)
                {
                }
            }

            m_evvirel_form = new EvvirelForm();
            m_evvirel_form.ShowDialog();

            m_user_action = m_evvirel_form.m_action;

            return new List<InputDefinition>();
        }

        /// <summary>
        /// Refreshes the marker app with the open model, then runs the stored action. The Export
        /// and IssueTracker branches cast the master and throw if it is not a CAD master. That
        /// exception and any other is swallowed, and true is returned in every case.
        /// </summary>
        public override bool Run(List<InputDefinition> input)
        {
            try
            {
                TeklaPlugin = TeklaPlugin is not null ? TeklaPlugin : new Evvirel.TeklaPlugin(this);

                Model tekla_model = new();
                ModelInfo info = tekla_model.GetInfo();
                if (tekla_model.GetConnectionStatus())
                {
                    MarkersApp.Instance.DocumentOpened(info);
                }

                switch (m_user_action)
                {
                    case UserAction.Expor:
                        ((AppCadMasterClient)ServiceClient.Singleton.appMaster).CmdExport(null);
                        break;

                    case UserAction.IssueTracker:
                        ((AppCadMasterClient)ServiceClient.Singleton.appMaster).CmdActivate();
                        break;

                    // A new issue is skipped while the client reports a busy command. Otherwise
                    // the switchback link is requested first, and the request is built and
                    // submitted inside that callback.
                    case UserAction.NewIssue:
                        var client = ServiceClient.Singleton.appMaster as AppCadMasterClient;
                        if (client is not null)
                        {
                            if (client.isCmdBusy)
                                return true;
                            client.RequestGetSwitchbackLink(
                            switchbackLink =>
                            {
                                if (TryCreateNewIssueRequest(switchbackLink,
                                    out vim.Switchback.ToIssue_Request request))
                                {
                                    client.CommandNewIssueExecuted(request);
                                }
                            });
                        }
                        break;
                }
            }
            catch (Exception)
            {
            }

            return true;
        }

        /// <summary>
        /// Counts Part objects and then resets the enumerator so the caller can walk it again; an
        /// exception returns the count reached so far.
        /// </summary>
        private int CalculateObjectsCount(ModelObjectEnumerator ObjectEnum)
        {
            int count = 0;
            try
            {
                while (ObjectEnum.MoveNext())
                {
                    if (ObjectEnum.Current is not null && ObjectEnum.Current is Tekla.Structures.Model.Part)
                        count++;
                }
                ObjectEnum.Reset();
            }
            catch (Exception)
            {
            }
            return count;
        }

        /// <summary>
        /// Returns Result.SAME for every input and leaves ref_models as passed.
        /// </summary>
        public Result ExportModel(ExportArgs export_args, string view_name, ulong evvirelSceneUniqueId, ref List<ReferenceModel> ref_models)
        {
            ExportParams export_params = export_args.export_params;

            return Result.SAME;
        }
    }


    /// <summary>
    /// One property read from the XML; TypeValue holds the PropertyValue element's xsi:type and
    /// decides which name list SortDefinitionBytypes puts it in.
    /// </summary>
    public class ExtProperty
    {
        public string Name { get; set; }
        public string TypeValue { get; set; }
        public string MeasureType { get; set; }
    }

    /// <summary>
    /// One property set: ExtProperties keyed by property name, where the first occurrence wins,
    /// plus name lists by value type that SortDefinitionBytypes rebuilds.
    /// </summary>
    public class ExtProperyDefinition
    {
        public readonly Dictionary<string, ExtProperty> ExtProperties = new();
        public string NameEternalProperies;
        public ArrayList doubleNames = new();
        public ArrayList stringNames = new();
        public ArrayList intNames = new();
    }

    /// <summary>
    /// externalDefinitions stays null until ParseFile reaches ExportPSDefinition, and it is
    /// replaced on each such parse.
    /// </summary>
    public class ExternalPsParser
    {
        public List<ExtProperyDefinition> externalDefinitions;

        /// <summary>
        /// A missing file is logged and reported in a warning box without touching earlier results;
        /// load and parse exceptions are only logged.
        /// </summary>
        public void ParseFile(string filename)
        {
            try
            {
                if (File.Exists(filename) == false)
                {
                    Log.Write("External property file doesn't exist: {0}", filename);
                    _ = MessageBox.Show(string.Format(PellaTia.Resources.PropertyFileNotFound, HostApp.IdToCadOfficialName(HostApp.Id.TEKLA)),
                        PellaTia.Resources.WarningFileNotFound, MessageBoxButtons.OK, MessageBoxIcon.Warning);

                    return;
                }

                Log.Write("External property file: {0}", filename);

                // With XmlResolver set to null, external resources referenced by the document are
                // not fetched while loading.
                System.Xml.XmlDocument doc = new() { XmlResolver = null };
                doc.Load(filename);
                System.Xml.XmlElement root = doc.DocumentElement;
                ExportPSDefinition(root, Path.GetFileNameWithoutExtension(filename));
                SortDefinitionBytypes();
            }
            catch (Exception ex)
            {
                Log.Write("Exception occurred in method ParseFile: {0}", ex);
            }
        }

        /// <summary>
        /// Sorts property names into double, string or integer lists by their xsi:type; any other
        /// type is logged and left out of all three lists.
        /// </summary>
        private void SortDefinitionBytypes()
        {
            foreach (ExtProperyDefinition eternalProperty in externalDefinitions)
            {
                eternalProperty.doubleNames = new ArrayList();
                eternalProperty.stringNames = new ArrayList();
                eternalProperty.intNames = new ArrayList();
                foreach (ExtProperty property in eternalProperty.ExtProperties.Values)
                {
                    switch (property.TypeValue)
                    {
                        case "MeasureValueType":
                            eternalProperty.doubleNames.Add(property.Name);
                            break;

                        case "StringValueType":
                            eternalProperty.stringNames.Add(property.Name);
                            break;

                        case "IntegerValueType":
                            eternalProperty.intNames.Add(property.Name);
                            break;

                        default:
                            Log.Write("External propery set, unknown type value: {0}", property.TypeValue);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Expects PropertySetDefinitions elements containing PropertySet children, each with a
        /// Properties element whose PropertySingleValueType children carry a PropertyValue element;
        /// all other nodes are skipped.
        /// </summary>
        private void ExportPSDefinition(System.Xml.XmlElement xRoot, string filename)
        {
            externalDefinitions = new List<ExtProperyDefinition>();
            System.Xml.XmlNodeList psDefNodeList = xRoot.GetElementsByTagName("PropertySetDefinitions");
            foreach (System.Xml.XmlNode node in psDefNodeList)
            {
                foreach (System.Xml.XmlNode xnd in node.ChildNodes)
                {
                    ExtProperyDefinition eternalPropertys = new();
                    if (xnd.Name == "PropertySet")
                    {
                        // The set name comes from its Name element, or else from its referenceId
                        // attribute; if both are missing or empty, the file name is used further
                        // down.
                        eternalPropertys.NameEternalProperies = xnd["Name"]?.InnerText ?? xnd.Attributes["referenceId"]?.Value;
                        // A PropertySet without a Properties element throws here; ParseFile
                        // catches and logs it, the sets read earlier remain, and sorting is
                        // skipped.
                        foreach (System.Xml.XmlNode xnd_extProp in xnd["Properties"].ChildNodes)
                        {
                            if (xnd_extProp.Attributes["xsi:type"]?.Value == "PropertySingleValueType")
                            {
                                System.Xml.XmlElement typeProperty = xnd_extProp["PropertyValue"];
                                if (typeProperty is null)
                                    continue;
                                // The key prefers GetValue/TemplateName, then GetValue/UdaName,
                                // then the property's own Name element; for example, a property
                                // with only a Name of "Width" is keyed "Width".
                                string name_userdata = typeProperty?["GetValue"]?["TemplateName"]?.InnerText ?? typeProperty?["GetValue"]?["UdaName"]?.InnerText ?? xnd_extProp["Name"]?.InnerText;
                                // Properties with no name are skipped, and a later property with
                                // an existing name is ignored.
                                if ((name_userdata != null) &&
                                    eternalPropertys.ExtProperties.ContainsKey(name_userdata) == false)
                                {
                                    eternalPropertys.ExtProperties.Add(name_userdata, new ExtProperty()
                                    {
                                        Name = name_userdata,
                                        TypeValue = typeProperty?.Attributes["xsi:type"]?.Value,
                                        MeasureType = typeProperty?.Attributes["measureType"]?.Value
                                    });
                                }
                            }
                        }
                        eternalPropertys.NameEternalProperies = (string.IsNullOrEmpty(eternalPropertys.NameEternalProperies) == true) ? filename : eternalPropertys.NameEternalProperies;
                        externalDefinitions.Add(eternalPropertys);
                    }
                }
            }
        }
    }
}
