/*
 * Fetches the list of regions as JSON and parses it, and declares the XML shapes of document,
 * revision and folder responses. RequestRegionsAsync sends one request through Web.RequestTryAsync
 * and turns each property of the returned JSON object into a Region. Many XML setters write
 * straight into members inherited from Asite.File or Asite.Folder, such as name, Title, Length,
 * RevNumber, TimeLastModified and Author, so a deserialized object can be used directly as a file
 * or folder. Error responses carry a code, message and description that MakeErrorMessage joins
 * into one string, and AsiteResponceException carries such a code.
 */
using amazon.lib.CDE;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using ralveto.CDE;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using vim.AppOp;
using static amazon.lib.Web;
using System.Data;
using System.Text.Json;

namespace amazon.lib.CDE
{
	public partial class Asite : CDEBase
	{
		/// <summary>
		/// Implementers return a SkipEnum for one project, item, file version and result info,
		/// asynchronously.
		/// </summary>
		public interface ISkipContentProgressReporter
		{
			Task<SkipEnum> RequestSkipContentAsync(ralveto.Project prj, Item item, FileVersionShort file_version, ResultInfo resInfo);
		}

		/// <summary>
		/// The region list is filled only when the request succeeds, so a failed request returns
		/// its ResultInfo with an empty list. A property whose value is a string gives
		/// Region(value, name, name): {"eu": "x"} gives Key "x" and ShortName "eu". A property
		/// whose value is an object needs both "id" and "name": {"us": {"id": "7", "name": "US"}}
		/// gives Key "7", ShortName "us" and "US" as the third argument.
		/// </summary>
		static async Task<(ResultInfo resInfo, IReadOnlyList<Region> regions)> RequestRegionsAsync (vim.AppOp.Context ctx)
	    {
			// ConfigureAwait(false) lets the parsing run without resuming on the caller's
			// synchronization context.
			var (resInfo, json) = await Web.RequestTryAsync(ctx, Methods.asiteRegions).ConfigureAwait(false);
		    var regions = new List<Region>();
			if (resInfo.IsOk)
			{
				try
				{
					// The using disposes the response after parsing, and also when parsing throws.
					using(json)
					{
						var data = json.Data;
						// If Data is not a JSON object, EnumerateObject throws and the catch below
						// reports a parse error.
						foreach(var jRegion in data.EnumerateObject())
						{
							Region re;
							if(jRegion.Value.ValueKind == JsonValueKind.String)
							{
								var url = jRegion.Value.GetString();
								re = new Region(url, ShortName:jRegion.Name, jRegion.Name);
							}
							else if(	jRegion.Value.TryGetProperty("id", out var prop_id) && 
										jRegion.Value.TryGetProperty("name", out var prop_name))
							{
								// GetString throws when "id" or "name" is not a JSON string or
								// null, and that ends the whole loop through the catch.
								re = new Region(Key:prop_id.GetString(), ShortName:jRegion.Name, prop_name.GetString());
							}
							else
							{
								// An entry with neither form is skipped with a warning, and the
								// loop carries on with the next property.
								re = null;
								Log.Warning("RequestRegionsAsync: no 'id' or 'name' field in jRegion");
							}
							if(re != null) regions.Add(re);
						}
					}
				}
				catch(Exception ex)
				{
					Log.WriteError("Asite.RequestRegionsAsync", ex);
					// The caller gets a parse error, but regions added before the exception stay
					// in the returned list.
					resInfo = new ResultInfo(Result.ErrorOnParseResponse, "RequestRegions. Error parsing response",  ex);
				}
			}
			return (resInfo, regions);
	    }
	}

	/// <summary>
	/// Root of a document search response: one header plus any number of documentVO entries.
	/// </summary>
	[Serializable]
	[System.ComponentModel.DesignerCategory("code")]
	[XmlTypeAttribute(AnonymousType = true)]
	[XmlRootAttribute(Namespace = "", IsNullable = false)]
	public class DocumentResponseVO
	{
		private DocumentResponseVOResponseHeader responseHeaderField;
		private asiteDataListDocumentVO[] documentVOField;

		public DocumentResponseVOResponseHeader responseHeader
		{
			get { return this.responseHeaderField; }
			set { this.responseHeaderField = value; }
		}

		/// <summary>
		/// XmlElement on an array means each documentVO child is one entry with no wrapping
		/// element, and the array stays null when there are none.
		/// </summary>
		[XmlElement("documentVO")]
		public asiteDataListDocumentVO[] documentVO
		{
			get { return this.documentVOField; }
			set { this.documentVOField = value; }
		}
	}

	/// <summary>
	/// Counters and markers from the response header, as plain values without interpretation.
	/// </summary>
	[Serializable]
	[System.ComponentModel.DesignerCategory("code")]
	[XmlTypeAttribute(AnonymousType = true)]
	public class DocumentResponseVOResponseHeader
	{
		private int resultsField;
		private int resultstotalField;
		private string collectionField;
		private string cursorMarkField;

		public int results
		{
			get { return this.resultsField; }
			set { this.resultsField = value; }
		}

		/// <summary>
		/// The element name has a hyphen, which a C# identifier cannot hold, so it is mapped here.
		/// </summary>
		[XmlElement("results-total")]
		public int resultstotal
		{
			get { return this.resultstotalField; }
			set { this.resultstotalField = value; }
		}

		public string collection
		{
			get { return this.collectionField; }
			set { this.collectionField = value; }
		}

		[XmlElement("cursorMark")]
		public string cursorMark
		{
			get { return this.cursorMarkField; }
			set { this.cursorMarkField = value; }
		}
	}

	/// <summary>
	/// Adds no members of its own and serializes exactly as its base.
	/// </summary>
	[Serializable]
	[System.ComponentModel.DesignerCategory("code")]
	[XmlTypeAttribute(AnonymousType = true)]
	public class DocumentResponseVODocumentVO : asiteDataListDocumentVO
	{
	}

	/// <summary>
	/// Root of a data list response. It may hold revision details, documents (exposed as Files),
	/// URIs, one folder tree and error fields.
	/// </summary>
	[Serializable]
	[System.ComponentModel.DesignerCategory("code")]
	[XmlTypeAttribute(AnonymousType = true)]
	[XmlRootAttribute(Namespace = "", IsNullable = false)]
	public class asiteDataList
	{
		private asiteDataListDocInfo_RevisionDetailsVO[] docInfo_RevisionDetailsVOField;
		private asiteDataListDocumentVO[] documentVOField;
		private asiteDataListFolderVO folderVOField;
		private ushort errorCodeField;
		private string errorMessageField;
		private string errorDescriptionField;

		[XmlElement("DocInfo_RevisionDetailsVO")]
		public asiteDataListDocInfo_RevisionDetailsVO[] DocInfo_RevisionDetailsVO
		{
			get
			{
				return this.docInfo_RevisionDetailsVOField;
			}
			set
			{
				this.docInfo_RevisionDetailsVOField = value;
			}
		}

		[XmlElement("documentVO")]
		public asiteDataListDocumentVO[] Files
		{
			get
			{
				return this.documentVOField;
			}
			set
			{
				this.documentVOField = value;
			}
		}

		[XmlElement("URI")]
		public string[] URI { get; set; }

		/// <summary>
		/// Both date setters report parse failures through here, so their warnings share the first
		/// argument 3 to Log.WarningOnce.
		/// </summary>
		internal static void CheckWarning(string msg)
		{
			Log.WarningOnce(3, msg);
		}

		/// <remarks/>
		public asiteDataListFolderVO folderVO
		{
			get
			{
				return this.folderVOField;
			}
			set
			{
				this.folderVOField = value;
			}
		}

		/// <summary>
		/// Example: message "Not found", description "No folder" and code 404 give "Not found (No
		/// folder. code: 404)". Missing text fields format as empty strings, and a missing code as
		/// 0.
		/// </summary>
		public string MakeErrorMessage()
		{
			return string.Format("{0} ({1}. code: {2})", errorMessageField, errorDescriptionField, errorCodeField);
		}

		/// <remarks/>
		public ushort errorCode
		{
			get
			{
				return this.errorCodeField;
			}
			set
			{
				this.errorCodeField = value;
			}
		}

		/// <remarks/>
		public string errorMessage
		{
			get
			{
				return this.errorMessageField;
			}
			set
			{
				this.errorMessageField = value;
			}
		}

		/// <remarks/>
		public string errorDescription
		{
			get
			{
				return this.errorDescriptionField;
			}
			set
			{
				this.errorDescriptionField = value;
			}
		}
	}

	/// <summary>
	/// The code is set only by the constructor, so it matches the code that was reported when the
	/// exception was made.
	/// </summary>
	public class AsiteResponceException : Exception
	{
		public ushort ErrorCode { get; private set; }

		public AsiteResponceException(ushort errCode, string msg) : base(msg)
		{
			this.ErrorCode = errCode;
		}
	}

	/// <summary>
	/// One revision entry whose setters fill the inherited file members while the serializer reads
	/// it.
	/// </summary>
	[Serializable]
	[System.ComponentModel.DesignerCategory("code")]
	[XmlTypeAttribute(AnonymousType = true)]
	public class asiteDataListDocInfo_RevisionDetailsVO : Asite.File
	{
		private string org_NameField;
		private int revision_CounterField;
		private object revision_NotesField;
		private string purpose_Of_IssueField;
		private string file_TypeField;
		private string status_NameField;
		private int document_Type_IdField;
		private bool is_Document_ActiveField;
		private string author_User_Org_Name_ReportField;
		private object zip_FileNameField;
		private string[] uRIField;
		private bool hasAttachmentField;
		private bool user_PrivilegeField;

		/// <summary>
		/// The getter gives null while ModifiedBy is null; the setter creates an AsiteUser on first
		/// use and then sets its Title.
		/// </summary>
		public string Author_User_Name
		{
			get => this.ModifiedBy?.Title;
			set { (ModifiedBy = ModifiedBy ?? new Asite.AsiteUser()).Title = value; }
		}

		public string Org_Name
		{
			get
			{
				return this.org_NameField;
			}
			set
			{
				this.org_NameField = value;
			}
		}

		/// <summary>
		/// The parsed date is stored as returned, unlike PublishedDate, which converts to UTC. An
		/// unparseable value leaves TimeLastModified as it was.
		/// </summary>
		public string Revision_Date_Str
		{
			get => TimeLastModified.ToString();
			set
			{
				if(Helpers.ParseHelpers.TryParseDate(value, out DateTime dt))
				{
					TimeLastModified = dt;
				}
				else
				{
					asiteDataList.CheckWarning("Error parsing Revision_Date_Str: '" + value + "'");
				}
			}
		}

		/// <remarks/>
		public int Revision_Counter
		{
			get
			{
				return this.revision_CounterField;
			}
			// Keeps its own copy and also sets RevNumber, which a later Revision_Number element
			// can overwrite.
			set
			{
				this.revision_CounterField = value;
				RevNumber = value;
			}
		}

		/// <remarks/>
		public object Revision_Notes
		{
			get
			{
				return this.revision_NotesField;
			}
			set
			{
				this.revision_NotesField = value;
			}
		}

		/// <remarks/>
		public string Purpose_Of_Issue
		{
			get
			{
				return this.purpose_Of_IssueField;
			}
			set
			{
				this.purpose_Of_IssueField = value;
			}
		}

		/// <remarks/>
		public string File_Type
		{
			get
			{
				return this.file_TypeField;
			}
			set
			{
				this.file_TypeField = value;
			}
		}

		/// <remarks/>
		public string Status_Name
		{
			get
			{
				return this.status_NameField;
			}
			set
			{
				this.status_NameField = value;
			}
		}

		/// <remarks/>
		public int Document_Type_Id
		{
			get
			{
				return this.document_Type_IdField;
			}
			set
			{
				this.document_Type_IdField = value;
			}
		}

		/// <remarks/>
		public bool Is_Document_Active
		{
			get
			{
				return this.is_Document_ActiveField;
			}
			set
			{
				this.is_Document_ActiveField = value;
			}
		}

		/// <remarks/>
		public string Document_Title
		{
			// Alias that fills Title.
			get => Title;
			set
			{
				Title = value;
			}
		}

		/// <summary>
		/// Reads and writes the inherited name field, so the file name comes from File_Name.
		/// </summary>
		public string File_Name
		{
			get
			{
				return this.name;
			}
			set
			{
				name = value;
			}
		}
		
		/// <summary>
		/// Maps the element onto the inherited Length.
		/// </summary>
		public long File_Size
		{
			get { return Length; }
			set { Length = value; }
		}
		
		public string Author_User_Org_Name_Report
		{
			get
			{
				return this.author_User_Org_Name_ReportField;
			}
			set
			{
				this.author_User_Org_Name_ReportField = value;
			}
		}

		public override string Revision_ID
		{
			get => base.Revision_ID;
			set => base.Revision_ID = value;
		}
		
		public object Zip_FileName
		{
			get
			{
				return this.zip_FileNameField;
			}
			set
			{
				this.zip_FileNameField = value;
			}
		}

		[XmlElement("URI")]
		public string[] URI
		{
			get
			{
				return this.uRIField;
			}
			set
			{
				this.uRIField = value;
			}
		}

		[XmlElement("Revision_Number")]
		public System.Xml.XmlNode[] Revision_Number
		{
			// The getter returns null: the serializer only sets this, with null when the answer has
			// no Revision_Number. Each numeric Revision_Number node
			// overwrites RevNumber, so the last parseable one wins, and it also overrides a value
			// set earlier by Revision_Counter.
			get { return null; }
			set
			{
				foreach(var v in value ?? new System.Xml.XmlNode[0])
				{
					if(int.TryParse(v?.InnerText, out var n))
					{
						RevNumber = n;
					}
				}
			}
		}

		/// <remarks/>
		public bool hasAttachment
		{
			get
			{
				return this.hasAttachmentField;
			}
			set
			{
				this.hasAttachmentField = value;
			}
		}

		/// <remarks/>
		public bool User_Privilege
		{
			get
			{
				return this.user_PrivilegeField;
			}
			set
			{
				this.user_PrivilegeField = value;
			}
		}
	}

	/// <summary>
	/// One document entry, mapped onto the inherited file members in the same way as the revision
	/// entry.
	/// </summary>
	[Serializable]
	[System.ComponentModel.DesignerCategory("code")]
	[XmlTypeAttribute(AnonymousType = true)]
	public class asiteDataListDocumentVO : Asite.File
	{
		private object[] itemsField;
		private ItemsChoiceType[] itemsElementNameField;
		private string checkoutStatusField;
		private string isPrivateField;
		private string docActiveField;

		public string FileName
		{
			get => this.name;
			set => name = value;
		}
		
		[XmlElement("FileSize")]
		public System.Xml.XmlNode[] FileSize
		{
			// The getter returns a one-element array holding null; only the setter carries data.
			get
			{
				return new System.Xml.XmlNode[1];
			}
			set
			{
				// Each node whose text parses as a long overwrites Length, so the last one wins:
				// "2048" sets 2048, while "abc" leaves Length unchanged.
				foreach(var v in value)
				{
					if(long.TryParse(v?.InnerText, out var n))
					{
						Length = n;
					}
				}
			}
		}
		
		public string DocTitle
		{
			get { return this.Title; }
			set { this.Title = value; }
		}

		public string FolderId
		{
			get { return this.ParentFolderID; }
			// AsSpan().ToString() copies the same characters, and a null value becomes an empty
			// string, because AsSpan on null gives an empty span.
			set { this.ParentFolderID = value.AsSpan().ToString(); }
		}

		public string RevisionId
		{
			get { return this.Revision_ID; }
			set { this.Revision_ID = value; }
		}

		public int IssNo
		{
			get { return this.IssueNo; }
			set { this.IssueNo = value; }
		}
		
		public string RevNo
		{
			get => RevNumber.ToString();
			// A numeric value such as "3" sets RevNumber to 3. A value such as "A" leaves it
			// unchanged and logs a warning under id 1.
			set
			{
				if(int.TryParse(value, out var rn))
				{
					RevNumber = rn;
				}
				else
				{
					Log.WarningOnce(1, "error parsing RevNo: '" + value + "'");
				}
			}
		}
		
		public string PublishedDate
		{
			get => TimeLastModified.ToString();
			set
			{
				// ToUniversalTime treats a parsed value of Unspecified kind as local time before
				// converting it.
				if(Helpers.ParseHelpers.TryParseDate(value, out DateTime dt))
				{
					TimeLastModified = dt.ToUniversalTime();
				}
				else
				{
					asiteDataList.CheckWarning("Error parsing PublishedDate: '" + value + "'");
				}
			}
		}

		public string PublisherName
		{
			get => this.Author?.Title;
			// PublisherName and UserId share one Author, which is created lazily by whichever
			// setter runs first.
			set { (this.Author = this.Author ?? new Asite.AsiteUser()).Title = value; }
		}

		public int UserId
		{
			// Gives 0 when no Author has been set.
			get => this.Author?.Id ?? 0;
			set { (this.Author = this.Author ?? new Asite.AsiteUser()).Id = value; }
		}

		/// <remarks/>
		[XmlElement("DmCheckOutVO", typeof(asiteDataListDocumentVODmCheckOutVO))]
		[XmlElement("DocRef", typeof(string))]
		[XmlElement("DocStatus", typeof(string))]
		[XmlElement("DocumentTypeId", typeof(byte))]
		[XmlElement("FileNameDisplay", typeof(string))]
		[XmlElement("FileType", typeof(string))]
		[XmlElement("FolderPath", typeof(string))]
		[XmlElement("FolderPermissionValue", typeof(byte))]
		[XmlElement("HasZipfile", typeof(bool))]
		[XmlElement("IsFolderPublic", typeof(bool))]
		[XmlElement("IsLink", typeof(bool))]
		[XmlElement("IsLocked", typeof(bool))]
		[XmlElement("PublisherOrg", typeof(string))]
		[XmlElement("PurposeOfIssue", typeof(string))]
		[XmlElement("URI", typeof(string))]
		[XmlElement("isLatestRevCheckOut", typeof(bool))]
		[XmlElement("isRevCheckOut", typeof(bool))]
		[XmlElement("publisherUserId", typeof(string))]
		[XmlChoiceIdentifier("ItemsElementName")]
		public object[] Items
		{
			// XmlChoiceIdentifier pairs Items[i] with ItemsElementName[i], which records which
			// element (DocRef, FileType and so on) produced that value. Code that reads Items must
			// check the matching name, and the two arrays must stay the same length when written.
			get
			{
				return this.itemsField;
			}
			set
			{
				this.itemsField = value;
			}
		}

		/// <remarks/>
		[XmlElement("ItemsElementName")]
		[XmlIgnore]
		public ItemsChoiceType[] ItemsElementName
		{
			// XmlIgnore keeps this array from being an element of its own; the serializer fills it
			// together with Items.
			get
			{
				return this.itemsElementNameField;
			}
			set
			{
				this.itemsElementNameField = value;
			}
		}

		/// <remarks/>
		[XmlAttribute]
		public string CheckoutStatus
		{
			// The three XML attributes are kept as raw strings, not parsed into booleans.
			get
			{
				return this.checkoutStatusField;
			}
			set
			{
				this.checkoutStatusField = value;
			}
		}

		/// <remarks/>
		[XmlAttribute]
		public string isPrivate
		{
			get
			{
				return this.isPrivateField;
			}
			set
			{
				this.isPrivateField = value;
			}
		}

		/// <remarks/>
		[XmlAttribute]
		public string DocActive
		{
			get
			{
				return this.docActiveField;
			}
			set
			{
				this.docActiveField = value;
			}
		}
	}

	[Serializable]
	[System.ComponentModel.DesignerCategory("code")]
	[XmlTypeAttribute(AnonymousType = true)]
	public class asiteDataListDocumentVODmCheckOutVO
	{
		/// <summary>
		/// Checkout details. The object-typed fields hold whatever the serializer builds for
		/// untyped content.
		/// </summary>
		private string checkoutUserIdField;
		private string checkoutUserNameField;
		private object checkoutOrgnameField;
		private object dateCheckedOutField;
		private object checkoutSuccessField;

		/// <remarks/>
		public string checkoutUserId
		{
			get
			{
				return this.checkoutUserIdField;
			}
			set
			{
				this.checkoutUserIdField = value;
			}
		}

		/// <remarks/>
		public string checkoutUserName
		{
			get
			{
				return this.checkoutUserNameField;
			}
			set
			{
				this.checkoutUserNameField = value;
			}
		}

		/// <remarks/>
		public object checkoutOrgname
		{
			get
			{
				return this.checkoutOrgnameField;
			}
			set
			{
				this.checkoutOrgnameField = value;
			}
		}

		/// <remarks/>
		public object dateCheckedOut
		{
			get
			{
				return this.dateCheckedOutField;
			}
			set
			{
				this.dateCheckedOutField = value;
			}
		}

		/// <remarks/>
		public object checkoutSuccess
		{
			get
			{
				return this.checkoutSuccessField;
			}
			set
			{
				this.checkoutSuccessField = value;
			}
		}
	}

	/// <summary>
	/// A standalone folder shape that stores every value in its own fields and inherits nothing
	/// from Asite.Folder.
	/// </summary>
	[Serializable]
	[System.ComponentModel.DesignerCategory("code")]
	[XmlTypeAttribute(AnonymousType = true)]
	public class asiteDataListFolderVOFolderVO
	{
		private string folderNameField;
		private string folderIDField;
		private string parentFolderIDField;
		private bool isMappedWithWorksetField;
		private int permissionIdField;
		private int navigatorAutoSyncTypeField;
		private string[] uRIField;

		/// <remarks/>
		public string FolderName
		{
			get
			{
				return this.folderNameField;
			}
			set
			{
				this.folderNameField = value;
			}
		}

		/// <remarks/>
		public string FolderID
		{
			get
			{
				return this.folderIDField;
			}
			set
			{
				this.folderIDField = value;
			}
		}

		/// <remarks/>
		public string ParentFolderID
		{
			get
			{
				return this.parentFolderIDField;
			}
			set
			{
				this.parentFolderIDField = value;
			}
		}

		/// <remarks/>
		public bool IsMappedWithWorkset
		{
			get
			{
				return this.isMappedWithWorksetField;
			}
			set
			{
				this.isMappedWithWorksetField = value;
			}
		}

		/// <remarks/>
		public int permissionId
		{
			get
			{
				return this.permissionIdField;
			}
			set
			{
				this.permissionIdField = value;
			}
		}

		/// <remarks/>
		public int NavigatorAutoSyncType
		{
			get
			{
				return this.navigatorAutoSyncTypeField;
			}
			set
			{
				this.navigatorAutoSyncTypeField = value;
			}
		}

		/// <remarks/>
		[XmlElement("URI")]
		public string[] URI
		{
			get
			{
				return this.uRIField;
			}
			set
			{
				this.uRIField = value;
			}
		}
	}

	/// <summary>
	/// A folder entry backed by Asite.Folder. Nested folderVO children deserialize into Folders, so
	/// one response can describe a whole folder tree.
	/// </summary>
	[Serializable]
	[System.ComponentModel.DesignerCategory("code")]
	[XmlTypeAttribute(AnonymousType = true)]
	public class asiteDataListFolderVO : Asite.Folder
	{
		public const string TypeName = "Asite.Folder";
		
		private bool isMappedWithWorksetField;
		private int permissionIdField;
		private int navigatorAutoSyncTypeField;
		private string[] uRIField;
		private asiteDataListFolderVO[] folderVOField;

		/// <remarks/>
		public string FolderName
		{
			// FolderName is the inherited name field, so renaming here renames the Folder.
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}

		/// <remarks/>
		public override string FolderID
		{
			// Forwards to the base property without change; the same holds for IsActive below.
			get => base.FolderID;
			set => base.FolderID = value;
		}

		/// <remarks/>
		public bool IsMappedWithWorkset
		{
			get
			{
				return this.isMappedWithWorksetField;
			}
			set
			{
				this.isMappedWithWorksetField = value;
			}
		}

		/// <remarks/>
		public int permissionId
		{
			get
			{
				return this.permissionIdField;
			}
			set
			{
				this.permissionIdField = value;
			}
		}
		
		public override bool IsActive
		{
			get => base.IsActive;
			set => base.IsActive = value;
		}
		
		/// <remarks/>
		public int NavigatorAutoSyncType
		{
			get
			{
				return this.navigatorAutoSyncTypeField;
			}
			set
			{
				this.navigatorAutoSyncTypeField = value;
			}
		}

		/// <remarks/>
		[XmlElement("URI")]
		public string[] URI
		{
			get
			{
				return this.uRIField;
			}
			set
			{
				this.uRIField = value;
			}
		}

		/// <remarks/>
		[XmlElement("folderVO")]
		public asiteDataListFolderVO[] Folders
		{
			// Each entry is again an asiteDataListFolderVO, so the tree can go to any depth, and a
			// leaf has null here.
			get
			{
				return this.folderVOField;
			}
			set
			{
				this.folderVOField = value;
			}
		}
	}
}
