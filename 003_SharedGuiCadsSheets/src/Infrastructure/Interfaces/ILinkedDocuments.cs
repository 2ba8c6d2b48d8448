namespace SharedGui.Cads.Sheets.Infrastructure.Interfaces
{
	/// <summary> A provider that can also offer the sheets of linked documents. </summary>
	public interface ILinkedDocuments
	{
		bool IsLinkedSheets { get; }

		void ProceedLinkedDocs(bool isChecked);
	}
}
