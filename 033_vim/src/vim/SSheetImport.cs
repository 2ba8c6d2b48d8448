using System.IO;

namespace vim {
  public sealed class SSheetImport : SSheet {
    public string OwningFilename {
      get;
      set;
      } = null;

    public string RevitFilename {
      get;
      set;
      } = null;

    public SSheetImport() : base(null, 0) {
    }

    // What Project.AddSheet(SSheetImport, ...) imports: the sheet document it comes from, the
    // sheet's prepared location (thumb, sheet and meta items), the sheet file it was read from and
    // the kind of body it is stored as.
    public ralveto.Project.Sheet sheet { get; set; }
    public SheetLocation sheetLocation { get; set; }
    public string sourceFilePath { get; set; }
    public ralveto.db.DocumentContentSubType BodyType { get; set; }

    /// <summary>
    /// Null or empty names are returned as given; otherwise directory and extension are dropped, so
    /// "a/b.rvt" gives "b".
    /// </summary>
    public static string FolderName(string name) {
      return !string.IsNullOrEmpty(name) ? Path.GetFileNameWithoutExtension(name) : name;
    }
    /// <summary>
    /// Falls back to defaultName only when OwningFilename is null or empty.
    /// </summary>
    public string GetFolderName( string defaultName) {
      return string.IsNullOrEmpty(this.OwningFilename) ? defaultName : FolderName(this.OwningFilename);
    }
  }

}
