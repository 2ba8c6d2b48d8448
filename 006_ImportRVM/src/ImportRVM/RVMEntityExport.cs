/*
 * Creates entities for the RVM hierarchy and attaches names and properties to them in the entity
 * storage. StartEntity opens a base entity, writes attributes according to the action type, then
 * pushes an id path. DoneEntity closes the base entity and pops that path, so the two calls must
 * be paired. The static current_group_name is set by group and object actions and is read by the
 * id generator and by Scene. A nested exporter writes file-level comments taken from the file-info
 * and model JSON.
 */
using System;
using System.Collections.Generic;
using LitJson;
using vim;
using vim.Vimexp2;
using vimexp;
using ralveto.db;

namespace ImportRVM
{
    public sealed class RVMEntityExport : EntityExport
    {
        /// <summary>
        /// Property group name for the attribute-file properties passed in attProps.
        /// </summary>
        private const string avevaGroupName = "AVEVA";

        private readonly EvvirelIdGenerator _evvirelIdGenerator;

        /// <summary>
        /// Static and shared by all instances. Set only for group and object actions, it keeps its
        /// last value after a group ends.
        /// </summary>
        public static string current_group_name;

        public RVMEntityExport(EntityStorage storage) : base(storage)
        {
            _evvirelIdGenerator = EvvirelIdGenerator.Create(storage);
        }

        private sealed class RvmModelAttributesExporter : ImportedModelAttributesExporter
        {
            public RvmModelAttributesExporter(string filePath, ExportParams exportParams, JsonData fileInfo, JsonData jData)
                : base(filePath, exportParams)
            {
                FileInfo = fileInfo;
                Jdata = jData;
            }

            private JsonData FileInfo { get; }
            private JsonData Jdata { get; }

            /// <summary>
            /// Casts to RVMEntityExport, so it only works when the export passed in is of that
            /// type.
            /// </summary>
            protected override void ExportSpecificAttributes(EntityExport entityExport, int itemId)
            {
                ((RVMEntityExport) entityExport).ExportEntityAttributes(itemId, FileInfo, Jdata);
            }
        }

        public static RVMEntityExport Create(EntityStorage storage)
        {
            return new RVMEntityExport(storage);
        }

        public static IModelAttributesExporter CreateModelAttributesExporter(string filePath, ExportParams exportParams, JsonData fileInfo, JsonData jData)
        {
            return new RvmModelAttributesExporter(filePath, exportParams, fileInfo, jData);
        }


        /// <summary>
        /// Writes four file-info fields and two model fields under "PDMS File Comments" and tags
        /// the entity type as "File". Every listed key is read from the JSON.
        /// </summary>
        public void ExportEntityAttributes(int item_id, JsonData file_info, JsonData jdata)
        {
            AddGroupProperty("Banner", file_info["FInfo"].GetString(), "PDMS File Comments", item_id);
            AddGroupProperty("File Note", file_info["Fnote"].GetString(), "PDMS File Comments", item_id);
            AddGroupProperty("File Date", file_info["Fdate"].GetString(), "PDMS File Comments", item_id);
            AddGroupProperty("File User", file_info["Fuser"].GetString(), "PDMS File Comments", item_id);

            AddGroupProperty("Project", jdata["Model project"].GetString(), "PDMS File Comments", item_id);
            AddGroupProperty("MDB", jdata["Model Name"].GetString(), "PDMS File Comments", item_id);

            storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, "File");
        }


        /// <summary>
        /// The group stack depth is used only for log indentation. beginFile sets no name but still
        /// receives the JSON and attProps properties. Geometry returns early, so geometry entities
        /// get a name only.
        /// </summary>
        public void ExportEntityAttributes(int item_id, JsonData jdata, ActionType actionType, IReadOnlyDictionary<string, string> attProps)
        {
            var level = Scene.GetLevel();
            switch (actionType)
            {
                case ActionType.beginModel:
                    storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, "Model");

                    AddGroupProperty("Model project", jdata["Model project"].GetString(), null, item_id);
                    AddGroupProperty("Model Name", jdata["Model Name"].GetString(), null, item_id);
                    DorviLin.SLog.Write($"{GetIndent(level)}    ->{"Model name"} [{jdata["Model Name"].GetString()}]");
                    break;
                case ActionType.biginGroup:
                    current_group_name = jdata["GroupName"].GetString();
                    storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, current_group_name);
                    DorviLin.SLog.Write($"{GetIndent(level)}    ->{"Group Name"} [{current_group_name}]");
                    break;
                case ActionType.CObject:
                    current_group_name = jdata["GroupName"].GetString();
                    storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, current_group_name);
                    DorviLin.SLog.Write($"{GetIndent(level)}    ->{"Object Name"} [{current_group_name}]");
                    break;
                case ActionType.Geometry:
                    var lastGroupData = Export.GetLastGroupData();
                    // Geometry entities are named "Geometry" plus the last group's key when there
                    // is one, otherwise just "Geometry".
                    if (lastGroupData.Key != null)
                    {
                        storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, "Geometry " + lastGroupData.Key);
                    }
                    else
                        storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, "Geometry");

                    return;
            }

            JsonData jattributes;
            // Attributes are read only when they form an array of objects with "name" and "value".
            // They are filed under "PDMS", and null jdata or a non-array value is skipped.
            if (jdata != null && jdata.TryGetValue("Attributes", out jattributes))
            {
                var groupname = "PDMS";
                if (jattributes.IsArray)
                    foreach (JsonData jattr in jattributes)
                    {
                        AddGroupProperty(jattr["name"].GetString(), jattr["value"].GetString(), groupname, item_id);
                    }
            }
            
            
            if(attProps != null)
            {
                foreach(var prop in attProps)
                    AddGroupProperty(prop.Key, prop.Value, avevaGroupName, item_id);
            }

        }

        /// <summary>
        /// Two spaces per level, so level 3 gives six spaces.
        /// </summary>
        static string GetIndent(int level)
        {
            var ret = "";
            for(var i = 0; i < level; ++i)
                ret += "  ";
            return ret;
        }

        /// <summary>
        /// Attributes are written before the path push because the RVM id generator reads
        /// current_group_name, which the group and object cases set.
        /// </summary>
        public int StartEntity(JsonData jdata, ActionType actionType, IReadOnlyDictionary<string, string> attProps)
        {
            var entity_id = base.StartEntity();

            ExportEntityAttributes(entity_id, jdata, actionType, attProps);
            _evvirelIdGenerator?.PushPathItemFor(entity_id, actionType);

            return entity_id;
        }

        /// <summary>
        /// Must follow the matching StartEntity, in nested order, so the pop removes that entity's
        /// path.
        /// </summary>
        public void DoneEntity()
        {
            base.DoneEntity();

            _evvirelIdGenerator?.PopPathItem();
        }
    }
}
