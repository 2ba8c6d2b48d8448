/*
 * Fetches chosen attribute values for a set of entities through the scene operations queue and
 * hands them to a callback as one lookup per entity, keyed by attribute hash.
 * GetPropertiesOfEntity is async void, so callers learn of the result only through the callback,
 * which runs after the queued operation finishes. EntitiesProps wraps one entity's lookup and
 * returns the default value for a hash it lacks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static SceneBuilder;
using static ralveto.Project.Props5;
using ralveto.db;

namespace Properties
{
	public static class PropertiesFavoritePropGetter
	{
		static List<PropertyData> outData;
		static bool isInit;
		
		/// <summary>
		/// Runs once; later calls return at once because the flag stays set.
		/// </summary>
		private static void Init()
		{
			if (isInit)
				return;
			isInit = true;
			outData = new List<PropertyData>();
		}
		
		// ReSharper disable once AsyncVoidMethod
		public static async void GetPropertiesOfEntity(List<EntityID> entities, List<AttribBase> attribs, System.Action<GetPropertiesOfEntityResult> callback)
		{
			Init();

			const string operationName = "Fav Props: GetPropertiesOfEntity";
			var quickAttribValues = await SceneOperationsQueue.Instance.EnqueueTreeModelOperation(operationName,
				(cancelToken) => SelectionInspector.treeModel.GetQuickAttribValuesAsync(entities, attribs, cancelToken),
				TreeModelResultQuickAttribValues.From);

            List<EntitiesProps> entitiesArray = new List<EntitiesProps>();
            // With no items, the callback still runs, with an empty list.
            if (quickAttribValues.Items != null)
            {
                foreach (var item in quickAttribValues.Items)
                {
                    Dictionary<long, AttribValue> dict = new Dictionary<long, AttribValue>();
                    foreach (var prop in item.Props)
                    {
                        // If two values share an attribute hash, the later one replaces the
                        // earlier.
                        dict[prop.Attrib.Hash] = prop;
                    }

                    entitiesArray.Add(new EntitiesProps(item.EntityID, dict));
                }
            }

			callback?.Invoke(new GetPropertiesOfEntityResult(entitiesArray));
		}
	}


	public struct GetPropertiesOfEntityResult
	{
		public List<EntitiesProps> entities;

		public GetPropertiesOfEntityResult(List<EntitiesProps> list)
		{
			entities = list;
		}
	}

	
	public struct EntitiesProps
	{
        public EntityID entity;
        private Dictionary<long, AttribValue> properties;

        public EntitiesProps(EntityID ent, Dictionary<long, AttribValue> props)
        {
            entity = ent;
            properties = props;
        }
            
        public AttribValue GetAttrib(long hash)
        {
            properties.TryGetValue(hash, out var value);
            return value;
        }
    }
}
