/*
 * Saves the window layout tree as JSON in PlayerPrefs under a single key, wrapped with a version
 * number. On load, it rejects saved data that is missing, from another version or structurally
 * empty. Serializer errors are logged and marked handled instead of thrown. If a logger is set,
 * the raw JSON of every load and save is passed to it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine;
using NodeData=ui6.windows.tree.serialization.NodeData;

namespace ui6.windows.tree {
    public class LayoutStorage {
        private const string CurrentLayout3DPrefsKey="CurrentLayout_3D";
        /// <summary>
        /// A saved layout loads only if its stored version equals this value.
        /// </summary>
        private const int LayoutVersion=1;

        private JsonSerializerSettings serializerSettings;
        private ILayoutLogger logger;

        public LayoutStorage() {
            serializerSettings=new JsonSerializerSettings() {
                Error=LogError
            };
        }

        public void SetLogger(ILayoutLogger logger) {
            this.logger=logger;
        }

        public NodeData? TryLoadCurrentLayout() {
            // If nothing is saved, this gets an empty string, so the method returns null without
            // deserializing.
            var jsonString=PlayerPrefs.GetString(CurrentLayout3DPrefsKey,string.Empty);
            logger?.LogLayoutStorageEvent("LOAD",jsonString);
            if(!string.IsNullOrEmpty(jsonString)) {
                // Because the error handler marks errors as handled, malformed JSON is logged
                // instead of thrown. The result may then be null, which the check below rejects.
                var data=JsonConvert.DeserializeObject<LayoutData>(jsonString,serializerSettings);
                if(data!=null&&data.version==LayoutVersion&&CheckIsValidLayout(data.rootNodeData)) {
                    return data.rootNodeData;
                }
            }
            return null;
        }

        public void SaveCurrentLayout(NodeData rootNodeData) {
            var data=new LayoutData() {
                version=1,
                rootNodeData=rootNodeData
            };
            var jsonString=JsonConvert.SerializeObject(data,serializerSettings);
            logger?.LogLayoutStorageEvent("SAVE",jsonString);
            PlayerPrefs.SetString(CurrentLayout3DPrefsKey,jsonString);
        }

        private void LogError(object sender,ErrorEventArgs args) {
            var context=args.ErrorContext;
            Debug.LogErrorFormat("LayoutStorage serialization exception: {0}",context.Error);
            // Marking the error handled tells Json.NET to skip it and continue instead of
            // throwing.
            context.Handled=true;
        }

        private bool CheckIsValidLayout(NodeData data) {
            // A usable layout needs a root with a layout direction and at least one child. An
            // empty tree falls back to returning null.
            return data.layout!=NodeLayout.None&&data.children!=null&&data.children.Count>0;
        }
    }
}
