// Element names of asiteDataListDocumentVO.Items (CDE/Asite.XmlResponses.cs): the XmlChoiceIdentifier enum
// named by its ItemsElementName member, one value per [XmlElement] name on Items.
using System.Xml.Serialization;

namespace amazon.lib.CDE
{
	[XmlType(IncludeInSchema = false)]
	public enum ItemsChoiceType
	{
		DmCheckOutVO,
		DocRef,
		DocStatus,
		DocumentTypeId,
		FileNameDisplay,
		FileType,
		FolderPath,
		FolderPermissionValue,
		HasZipfile,
		IsFolderPublic,
		IsLink,
		IsLocked,
		PublisherOrg,
		PurposeOfIssue,
		URI,
		isLatestRevCheckOut,
		isRevCheckOut,
		publisherUserId,
	}
}
