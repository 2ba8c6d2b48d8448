// Written from its callers: the popup a 2D measurement calibration uses to pick the sheets that take the calibration.
using System;
using System.Collections.Generic;
using input2;
using static ralveto.Project;

namespace Measurements2D
{
	public interface IChooseSheetsPopup : IConsumer
	{
		bool IsActive { get; }
		void Open(Sheet source, Action<List<Sheet>> callback);
	}
}
