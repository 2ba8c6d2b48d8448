/*
 * Writes the descriptive attributes of a Rhino document, its layers and its objects into the
 * entity storage inherited from EntityExport. StartEntity allocates an item id from the base
 * class, writes that item's attributes, then hands the id to the Evvirel id generator. The
 * generator records the node type and path and pushes the item as the parent for what follows.
 */
using System;
using System.IO;
using amazon.lib;
using Rhino;
using Rhino.DocObjects;
using ralveto.db;
using vim;
using vimexp;
using Attrib = ralveto.db.Attrib;

namespace Evvirel
{
	public sealed class RhinoEntityExport : EntityExport
	{
        readonly EvvirelIdGenerator _evvirelIdGenerator;

		public RhinoEntityExport(vimexp.EntityStorage storage) : base(storage)
		{
		    _evvirelIdGenerator = EvvirelIdGenerator.Create (storage);
		}

		public static RhinoEntityExport Create(vimexp.EntityStorage storage)
		{
			return new RhinoEntityExport(storage);
		}

		/// <summary>
		/// The name is the document name without its extension, e.g. "tower.3dm" gives "tower", or
		/// "Unnamed" when no name is set. The source file attribute is empty when the document has
		/// no path.
		/// </summary>
		public void ExportEntityAttributes(int item_id, RhinoDoc doc)
		{
	        var path = (doc.Path == null) ? "" : RhinoDoc.ActiveDoc.Path;
    		var name = Path.GetFileNameWithoutExtension((doc.Name == null) ? "Unnamed" : doc.Name);
			storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib,  name);
			storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib,  path  );
		}

		public  void ExportEntityAttributes(int item_id, int layerIdx)
		{
	        var rhinoLayer = RhinoDoc.ActiveDoc.Layers [layerIdx];
			storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, rhinoLayer.Name);
		    storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, "Layer");
		}

		/// <summary>
		/// The display name falls back from the object's own name to the block definition name for
		/// instances, then to the object type text.
		/// </summary>
		public  void ExportEntityAttributes(int item_id, RhinoObject robj)
		{
	        try
	        {
	            storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, robj.ObjectType.ToString());


	            var name = robj.ObjectType.ToString();
	            var instanceName = robj as InstanceObject;
	            if (instanceName != null)
	            {
	                name = instanceName.InstanceDefinition.Name ?? name;
	            }

				ExportPropertyAttributes(item_id, EntityAttributes.NwNameAttrib, robj.Name ?? name);

				AddGroupProperty("Object Type", robj.ObjectType.ToString(), null, item_id);
				AddGroupProperty("Color Source", robj.Attributes.ColorSource.ToString(), null, item_id);
                // Objects with no layer (index −1) get no layer colour property. Otherwise the
                // colour is written as "R, G, B", e.g. "255, 0, 0".
                if (robj.Attributes.LayerIndex > -1)
                {
                    var color = string.Format("{0}, {1}, {2}",
                        robj.Document.Layers[robj.Attributes.LayerIndex].Color.R.ToString(),
                        robj.Document.Layers[robj.Attributes.LayerIndex].Color.G.ToString(),
                        robj.Document.Layers[robj.Attributes.LayerIndex].Color.B.ToString());
                    AddGroupProperty("Layer Color", color, null, item_id);
                }
                var attrColor = string.Format("RGBA: {0}, {1}, {2}, {3}", robj.Attributes.ObjectColor.R.ToString(),
                    robj.Attributes.ObjectColor.G.ToString(),
                    robj.Attributes.ObjectColor.B.ToString(),
                    robj.Attributes.ObjectColor.A.ToString());
                AddGroupProperty("Object Color", attrColor, null, item_id);

				var user_group = "User Attributes";

				// Each user string becomes a property under the "User Attributes" group, while the
				// properties above use no group.
				String[] userStr = robj.Attributes.GetUserStrings();
	            foreach (var user_key in userStr)
	            {
	                var user_val = robj.Attributes.GetUserString(user_key);
	                AddGroupProperty(user_key, user_val, user_group, item_id);
	            }
	        }
	        catch (Exception ex )
	        {
				// Any failure is logged and ends this object's export, but attributes already
				// written stay in storage.
				Log.WriteError("ExportEntityAttributes", ex );
	        }
	    }


		private void ExportPropertyAttributes(int item_id, Attrib att, string pValue)
		{
			storage.AddAttribute(item_id, att, pValue);
		}

		/// <summary>
		/// Attributes are written before the path item is pushed. The push leaves this layer on top
		/// of the generator's stack as the parent for the objects started after it.
		/// </summary>
		public int StartEntity(int layerIdx)
		{
			var item_id = base.StartEntity();
			ExportEntityAttributes(item_id, layerIdx);
            _evvirelIdGenerator?.PushPathItemFor(item_id, layerIdx);
			return item_id;
		}

		public int StartEntity( RhinoObject robj )
		{
			var item_id = base.StartEntity();
			ExportEntityAttributes(item_id, robj);
            _evvirelIdGenerator?.PushPathItemFor(item_id, robj);
			return item_id;
		}
	}
}
