/*
 * Copies binding ids and the world transform, converted to viewer coordinates, onto a sheet; a
 * null transform gives null.
 */
using vim;
using vimexp;

namespace vimexp {
	public static class SSheetExtensions {
		public static void SetBindingData(this SSheet s,BindingData bindData) {
			s.instance_cad_part_id = bindData.bindId.instance_cad_part_id;
			s.sceneBindUniqueId = (ulong)bindData.bindId.sceneBindUniqueId;
			s.rel_to_abs = bindData.worldTransform?.ConvertCADToViewerCS();
		}
	}
}
