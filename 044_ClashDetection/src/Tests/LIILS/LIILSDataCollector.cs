/*
 * When R is pressed, dumps the current selection as JSON to the Unity log. It gathers the selected
 * entity IDs, requests each one's authoring tool ID attribute from the scene tree model, and in
 * the result callback pairs each ID with its stored SelectionStorageItemLIIL record to build
 * SelectionStorageItemLIILS entries. A StringBuilder records the steps reached, so that on an
 * error they are logged before the error itself and the editor is paused with Debug.Break.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using vim.SearchProto;
using ralveto.db;
using static ralveto.Project.Props5;

namespace Tests.LIILS
{

    public class LIILSDataCollector : MonoBehaviour
    {
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.R))
            {
                // The callback appends to the same builder that the catch block and the result
                // check print.
                StringBuilder sb = new();
                try
                {
                    var selection = new List<EntityID>();
                    SceneBuilder.Instance.TreeModel.GetAllSelected(selection);

                    SceneBuilder.Instance.TreeModel.RequestQuickAttribValues(selection, new List<AttribBase> { EntityAttributes.EvvirelAuthoringToolIdAttrib }, ((SceneBuilder.TreeModelResultQuickAttribValues authoringToolIds) =>
                        {
                            sb.AppendLine("Authoring Tool IDs collected");
                            // A non-OK result logs the steps so far together with the result code
                            // and pauses the editor.
                            if (authoringToolIds.Result != SceneBuilder.TreeModelResult.OK)
                            {
                                Debug.Log($"SB log:\n{sb}");
                                Debug.LogError(authoringToolIds.Result);
                                Debug.Break();
                            }

                            List<SelectionStorageItemLIILS> resultList = new();

                            // ToDictionary throws on a repeated EntityID, which ends the callback.
                            Dictionary<EntityID, string> dict =
                                authoringToolIds.Items.ToDictionary<SceneBuilder.TreeModelResultQuickAttribValues.Item, EntityID, string>(x => x.EntityID, y =>
                            {
                                // Items without properties map to null, e.g. a null Props makes
                                // the comparison false and its negation true; otherwise only the
                                // first property's string value is kept.
                                if (y == null || !(y.Props?.Count > 0))
                                {
                                    return null;
                                }

                                return y.Props[0]?.Value?.String;
                            });

                            sb.AppendLine($"Map EntityID -> AuthoringToolId filled");


                            sb.AppendLine("Begin collecting LIIL");
                            SelectionStorageItemLIIL outItem = new();
                            foreach (var id in selection)
                            {
                                // Entities with no stored record are noted in the log text and
                                // left out of the JSON.
                                if (SceneBuilder.Instance.TreeModel.GetSelectionStorageItemLIIL(id, out outItem) == false)
                                {
                                    sb.AppendLine($"-- Not found for {id.ToString()}");
                                    continue;
                                }

                                if (dict[id] != null && Random.Range(-1, 1) > 0)
                                {
                                    outItem = new SelectionStorageItemLIIL();
                                }

                                // Fields are copied from the record and joined with the authoring
                                // tool ID found for the same entity, which may be null.
                                resultList.Add(new SelectionStorageItemLIILS
                                {
                                    cad_id = outItem.cad_id,
                                    instance_cad_part_id = outItem.instance_cad_part_id,
                                    entity_id = outItem.entity_id,
                                    sceneBindUniqueId = outItem.sceneBindUniqueId,
                                    authoring_tool_id = dict[id]
                                });
                            }

                            Debug.Log(JsonConvert.SerializeObject(new vim.SearchProto.SelectionStorageItemsLIILS
                            {
                                items = resultList
                            }));
                        }), null);
                }
                catch (System.Exception ex)
                {
                    // Only exceptions thrown while the try block runs land here, which covers the
                    // callback only if it is invoked before RequestQuickAttribValues returns.
                    Debug.Log($"SB log:\n{sb}");
                    Debug.LogError(ex);
                    Debug.Break();
                }
            }

        }
    }
}
