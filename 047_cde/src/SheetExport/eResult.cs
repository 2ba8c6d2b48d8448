/*
 * Declares eResult with SUCCESS as zero, ERROR as one and WARNING as two.
 */
namespace SheetExport;

public enum eResult
{
    SUCCESS,
    ERROR,
    WARNING
};
