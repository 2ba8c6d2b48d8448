using System;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// A class to hold information about the related files
    /// Normally corresponds to one row in the PnPRelatedCheckOutFiles table
    /// </summary>

    public class RelatedCheckOutFile
    {
        public string FileName;
        public DocFile File;
        public DocVersion Version;
        public PnPProjectFile ProjectFile;
        public string Assoctype;
        public bool IsNew;

        internal RelatedCheckOutFile(string filepath, DocFile file, DocVersion version, PnPProjectFile pfile, string assoctype, bool isnew)
        {
            FileName = filepath;
            File = file;
            Version = version;
            ProjectFile = pfile;
            Assoctype = assoctype;
            IsNew = isnew;
        }
    }
}
