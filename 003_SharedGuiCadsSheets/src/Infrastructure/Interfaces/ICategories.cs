using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SharedGui.Cads.Sheets.Infrastructure.Interfaces
{
	/// <summary> A provider whose sheets are grouped in categories (sheet sets, view types, ...). </summary>
	public interface ICategories
	{
		List<string> Categories { get; }

		string CategorySelected { get; set; }

		bool IsSheetSetCategorySelected { get; }

		/// <summary> Collects the categories; returns the index to select, or -1 to leave them as they are. </summary>
		Task<int> InitCategory(IProgress<double> progress, bool fillSelection, CancellationToken cancellationToken);
	}
}
