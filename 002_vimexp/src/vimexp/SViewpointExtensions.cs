/*
 * Copies binding ids and the world transform, converted to viewer coordinates, onto a viewpoint; a
 * null transform gives null.
 */
using vim;
using vimexp;

namespace vimexp {
	public static class SViewpointExtensions {
		public static void SetBindingData(this SViewPoint5 s, BindingData bindData) {
			s.instance_cad_part_id = bindData.bindId.instance_cad_part_id;
			s.sceneBindUniqueId = bindData.bindId.sceneBindUniqueId;
			s.rel_to_abs = bindData.worldTransform?.ConvertCADToViewerCS();
		}

	}
}
