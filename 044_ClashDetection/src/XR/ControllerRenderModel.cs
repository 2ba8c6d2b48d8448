using System.Collections.Generic;
using UnityEngine;

namespace XR
{
    /// <summary>
    /// Controller render models assumed to be stored as prefab assets, named in the controller-specific way,
    /// so can be instantiated as a chield of a parent helper object, named last, e.g. "..., left, Model"
    /// that can be easily moved around in thesceneto apply calibration/tuning offsets.
    /// All the meshes contains pivot to the controllers tracking position.
    /// </summary>
    public class ControllerRenderModel: MonoBehaviour
    {
        /// <summary>
        /// Folder under Resources from which controller prefabs are loaded by the names set below.
        /// </summary>
        private const string path = "VR Controllers Models";

        [SerializeField] private string oculusTouchLeftRenderModel;
        [SerializeField] private string oculusTouchRightRenderModel;
        [SerializeField] private string oculusQuestLeftRenderModel;
        [SerializeField] private string oculusQuestRightRenderModel;
        [SerializeField] private string viveLeftRenderModel;
        [SerializeField] private string viveRightRenderModel;
        [SerializeField] private string indexLeftRenderModel;
        [SerializeField] private string indexRightRenderModel;

        [System.NonSerialized]
        private GameObject leftControllerRM, rightControllerRM;
        /// <summary>
        /// Names that failed to load once are not retried until this component is recreated, so a
        /// prefab added at runtime is not picked up.
        /// </summary>
        private HashSet<string> notFoundControllers = new HashSet<string>();

        public void RefreshControllerRenderModel(Transform modelParent, string name, bool left)
        {
            if (left)
                RefreshControllerRenderModel(ref leftControllerRM, modelParent, name, left);
            else
                RefreshControllerRenderModel(ref rightControllerRM, modelParent, name, left);
        }

        private void RefreshControllerRenderModel(ref GameObject controllerVar, Transform modelParent, string name, bool left)
        {
            bool hasGameObject = controllerVar != null;
            bool hasModel = !string.IsNullOrEmpty(name);
            // Acts only when presence of a model and of an instance disagree, so calling this
            // every frame with the same name does nothing.
            if (hasGameObject != hasModel)
            {
                string handed = left ? "left" : "right";
                if (hasModel)
                {
                    if (notFoundControllers.Contains(name))
                    {
                        // suppress spam into log every frame during the same session
                    }
                    else
                    {
                        Debug.LogWarning("XR controller prepare to render: " + name + " " + handed);
                        controllerVar = InstantiateController(modelParent, name, left);
                        if (controllerVar == null)
                            notFoundControllers.Add(name);
                    }
                }
                else
                {                
                    Debug.LogWarning("XR controller lost: " + handed + ", removing " + controllerVar.name);
                    // Losing the device name destroys the instance; a changed non-empty name keeps
                    // the old model.
                    Destroy(controllerVar);
                    controllerVar = null;
                }
            }
        }

        private static int controllersLayer
        {
            get { return LayerMask.NameToLayer("VRControllers"); }
        }

        private GameObject InstantiateController(Transform modelParent, string name, bool left)
        {
            GameObject InstantiateRM(string controllerName)
            {
                try
                {
                    var prefab = Resources.Load<GameObject>(path + "/" + controllerName);
                    if (prefab != null)
                    {
                        Debug.LogWarning("XR controller: instantiate " + prefab.name);
                        var clone = Instantiate(prefab, modelParent);
                        // The whole cloned hierarchy is put on the VRControllers layer; if that
                        // layer is missing NameToLayer gives -1 and assigning it throws, which the
                        // catch below reports.
                        ControllerRenderModel.SetLayerRecursively(clone.gameObject, controllersLayer);
                        return clone;            
                    }
                    else
                    {
                        Debug.LogError("Could not instantiate XR controller: " + controllerName + ", check that the prefab "
                                        + controllerName + " exists under Resources/" + path + "/");
                        return null;
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogError("Could not instantiate XR controller: " + controllerName + ", check that the prefab "
                                        + controllerName + " exists under Resources/" + path + "/, Exception: " + e.Message);
                    return null;
                }
            }

            // Order matters: names are matched by substring, and anything unmatched falls back to
            // the Quest models.
            if (name.Contains("vive", System.StringComparison.OrdinalIgnoreCase)) // name="Vive. Controller MV"
            {
                return InstantiateRM(left ? viveLeftRenderModel : viveRightRenderModel);
            }
            else if (name.Contains("knuck", System.StringComparison.OrdinalIgnoreCase) || name.Contains("index", System.StringComparison.OrdinalIgnoreCase))
            {
                return InstantiateRM(left ? indexLeftRenderModel : indexRightRenderModel);
            }
            else if (name.Contains("touch", System.StringComparison.OrdinalIgnoreCase))        // name="Oculus. Oculus Touch for Oculus Rift S Left"
                                                    // name="Oculus. Oculus Touch for Oculus Rift S Right"
            {
                return InstantiateRM(left ? oculusTouchLeftRenderModel : oculusTouchRightRenderModel);
            }
            else
            {
                return InstantiateRM(left ? oculusQuestLeftRenderModel : oculusQuestRightRenderModel);
            }
        }

        private static void SetLayerRecursively(GameObject obj, int newLayer)
        {
            obj.layer = newLayer;
            foreach (Transform child in obj.transform)
            {
                SetLayerRecursively(child.gameObject, newLayer);
            }
        }
    }
}
