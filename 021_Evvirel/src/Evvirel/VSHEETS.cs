/*
 * Adds sheets read from host JSON to a plans exporter and opens sheets in the host on request.
 * AddSheet parses one sheet's record, points it at a PDF in the project's sheet folder and
 * requests a preview when that file exists. It then binds the sheet to the current scene part's
 * binding data, adds it, and fills in its outline and viewports. The optional parts, revision,
 * outline and ports, each sit in their own try block, so a bad field loses only that part and the
 * sheet stays added.
 */
using System;
using DorviLin;
using static DorviLin.RPC;
using vim;
using vimexp;
using LitJson;
using System.Windows.Threading;
using System.IO;

namespace Evvirel
{
    class VSHEETS : ralveto.PlansExporter
    {
        public VSHEETS(vimexp.Project vibProject) : base(vibProject) { }

        public override string SheetCategoryName => "Sheet";

        /// <summary>
        /// The extension is fixed; assignments through the setter are ignored.
        /// </summary>
        public override string SheetExt { get => ".pdf"; protected set { } }

        /// <summary>
        /// Returns -1 for a null or blank sheet name without calling the host; otherwise returns
        /// the host callback's result.
        /// </summary>
        public static int OpenSheetInCAD(string sheet_for_open)
        {
            if (!string.IsNullOrWhiteSpace(sheet_for_open))
            {
                amazon.lib.Log.Write("Try open sheet: {0} ", sheet_for_open);
                return BridgeVIM5.openSheetCallback(sheet_for_open);
            }
            
            return -1;
        }

        public void AddSheet(string jstring, string scene_name, Export export, bool isLinkOnly)
        {
            // Set on the exporter rather than on the sheet, so each call overwrites the value left
            // by the previous one.
            IsSheetBindingOnly = isLinkOnly;

            var jdata = JsonMapper.ToObject(jstring);

            // id is the hash of the number string, so sheets sharing a number share an id. Only
            // the file name of "pfd_path" is used, and the file is looked up in the project's
            // sheet folder.
            var new_sheet = new SSheetImport
            {
                name =  jdata["name"].GetString(),
                number =  jdata["number"].GetString(),
                id =  jdata["number"].GetString().GetHashCode(),
                guid =  jdata["guid"].GetString(),
                desc = new ObjectDescripData
                {
                    descriptions = new System.Collections.Generic.List<EntryStringString>(0),
                },
                viewPorts = new System.Collections.Generic.List<SViewPort>(1),
                OwningFilename = Path.GetFileNameWithoutExtension(scene_name),
                TempFilePath = Path.Combine(((ralveto.Project)export.project).GetSheetFolderPath(), Path.GetFileName(jdata["pfd_path"].GetString())),
                cad_creator = (int)vim.HostApp.Id.ARCHICAD,
                dir = BridgeVIM5.Instance.GetSheetDIR(jdata["guid"].GetString(), null)
            };
            amazon.lib.Log.Write("Sheet created: {0} : {1}", new_sheet.name, new_sheet.number.ToString());

            // A preview is requested only for an existing PDF; when the file is missing,
            // TempFilePath is cleared to null rather than kept pointing at nothing.
            if (File.Exists(new_sheet.TempFilePath))
            {
                (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdRequestPreview(new_sheet.TempFilePath);
            } else
            {
                new_sheet.TempFilePath = null;
            }

            try
            {
                // A missing or empty revision adds no description entry.
                var desc_val = jdata["revision"].GetString();
                if (!string.IsNullOrEmpty(desc_val))
                    new_sheet.desc.descriptions.Add(new EntryStringString { key = "Revision Number", value = desc_val });
            }
            catch (Exception e)
            {
                amazon.lib.Log.WriteError("On AddSheet (revision) exception occurred: {0}", e);
            }

            new_sheet.SetBindingData(Export.CurrentScenePart.BindData);

            // The sheet is added before its outline and viewports are set, so those are written
            // onto the object already held by the exporter.
            Add(new_sheet);

            try
            {
                // bb_max and bb_min each hold [x, y]; if reading them fails, the sheet is kept
                // without an outline.
                new_sheet.outline = new BoundingBox2 
                {
                    maxPt = new Vector2d
                    {
                        x = jdata["bb_max"][0].GetDouble(),
                        y = jdata["bb_max"][1].GetDouble()
                    },
                    minPt = new Vector2d
                    {
                        x = jdata["bb_min"][0].GetDouble(),
                        y = jdata["bb_min"][1].GetDouble()
                    }
                };
            }
            catch (Exception e)
            {
                amazon.lib.Log.WriteError("On AddSheet (outline) exception occurred: {0}", e);
            }

            try
            {
                // Each port carries min_pt, max_pt, origin and the BX, BY and BZ axes as [x, y,
                // z], plus two-dimensional box_Max and box_Min and a scale. If one port fails, the
                // ports before it stay and the rest are skipped.
                for (int i = 0; i < jdata["ports"].Count; i++)
                {
                    var port = jdata["ports"][i];
                    var max = new Vector3d
                    {
                        x = port["max_pt"][0].GetDouble(),
                        y = port["max_pt"][1].GetDouble(),
                        z = port["max_pt"][2].GetDouble()
                    };

                    var min = new Vector3d
                    {
                        x = port["min_pt"][0].GetDouble(),
                        y = port["min_pt"][1].GetDouble(),
                        z = port["min_pt"][2].GetDouble()
                    };

                    var transform = new Transform_d
                    {
                        BasisX = new Vector3d
                        {
                            x = port["BX"][0].GetDouble(),
                            y = port["BX"][1].GetDouble(),
                            z = port["BX"][2].GetDouble()
                        },
                        BasisY = new Vector3d
                        {
                            x = port["BY"][0].GetDouble(),
                            y = port["BY"][1].GetDouble(),
                            z = port["BY"][2].GetDouble()
                        },
                        BasisZ = new Vector3d
                        {
                            x = port["BZ"][0].GetDouble(),
                            y = port["BZ"][1].GetDouble(),
                            z = port["BZ"][2].GetDouble()
                        },
                        Orig = new Vector3d
                        {
                            x = port["origin"][0].GetDouble(),
                            y = port["origin"][1].GetDouble(),
                            z = port["origin"][2].GetDouble()
                        }
                    };

                    // The crop box pairs the 3D extents with the port's own transform.
                    var box = new vim.BoundingBoxXYZ
                    {
                        minPt = min,
                        maxPt = max,
                        transform = transform
                    };

                    // box_Max and box_Min are two-dimensional, so z is set to 0; they and the
                    // scale are narrowed to float.
                    var new_obj = new SViewPort
                    {
                        Id = port["svp_id"].GetString(),
                        cropBox = box,
                        boxMax = new Vector3
                        {
                            x = (float)port["box_Max"][0].GetDouble(),
                            y = (float)port["box_Max"][1].GetDouble(),
                            z = 0
                        },
                        boxMin = new Vector3
                        {
                            x = (float)port["box_Min"][0].GetDouble(),
                            y = (float)port["box_Min"][1].GetDouble(),
                            z = 0
                        },
                        cropBoxScale = (float)port["scale"].GetDouble()
                    };

                    new_sheet.viewPorts.Add(new_obj);
                }
                amazon.lib.Log.Write("Added  sheet {0} {1}", new_sheet.number, new_sheet.name);
            }
            catch (Exception e)
            {
                amazon.lib.Log.Write("On AddSheet (ports) exception occurred: {0}", e);
            }
        }

    }
}
