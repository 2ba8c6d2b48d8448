namespace ralveto.DataModels;

using System;

/// <summary>
/// The flags combine, so DifferentModelAndCad is 4|8|16 = 28; test with HasFlag, not with equality.
/// </summary>
[Flags]
public enum ModelErrorType {
	None                           = 0,
	UnexpectedError                = 1 << 0,
	ModelNotFound                  = 1 << 1,
	DifferentModel                 = 1 << 2,
	DifferentCadFullPath           = 1 << 3,
	DifferentCadFamily             = 1 << 4,
	/// <summary>
	/// This is a composite of both CAD-mismatch bits, so HasFlag(DifferentCad) is true only when
	/// both bits are set.
	/// </summary>
	DifferentCad                   = DifferentCadFullPath | DifferentCadFamily,
	DifferentModelAndCadFullPath   = DifferentModel | DifferentCadFullPath,
	DifferentModelAndCadFamily     = DifferentModel | DifferentCadFamily,
	DifferentModelAndCad           = DifferentModel | DifferentCadFullPath | DifferentCadFamily,
	// the scheduler's (020) task import names; a CAD version mismatch has its own bit
	ImportWithoutModel = ModelNotFound, ImportWithOtherModel = DifferentModel, DifferentCadVersion = 1 << 5,
	Ok = None, NoProxy = ModelNotFound, Different = DifferentModel, // the names 034's task link check uses
}
