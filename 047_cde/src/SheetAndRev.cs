/// <summary>
/// Immutable pair of a sheet and a project revision, both fixed by the constructor.
/// </summary>
public struct SheetAndRev
{
    public readonly ralveto.Project.Sheet sheet;
    public readonly ralveto.db.ProjectRev projRev;

    public SheetAndRev(ralveto.Project.Sheet sheet, ralveto.db.ProjectRev projRev)
    {
        this.sheet = sheet;
        this.projRev = projRev;
    }
}
