/*
 * Builds a Model for the mirror client's active document. It maps the configured host type to a
 * CAD id and derives the public id from the custom id plus that CAD id.
 */
using DorviLin;
using vim;

namespace SharedGui.Scheduler.Extensions;

public static class AppCadMirrorClientExtensions
{
	public static ralveto.DataModels.Model GetCurrentModel(this AppCadMirrorClient appCad)
	{
		HostApp.Id cadId = DorviLin.Converters.HostAppId(appCad.config.type);
		
		return new ralveto.DataModels.Model
		{
			CadId = cadId,
			ModelName = appCad.ModelName,
			FilePath = appCad.documentActive,
			CadFullId = appCad.config.custom_id,
			CadPublicId = HostApp.GetPublicId(appCad.config.custom_id, cadId)
		};
	}
}
