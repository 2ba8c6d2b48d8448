/*
 * Describes a link between two project items. Each side holds a project part name, an item guid,
 * and an optional server DocFile and DocVersion, and the link has a type string. The two
 * constructors that take project files derive guid, part name and relative file name from each
 * non-null file. A null file leaves that side's guid and part name empty and its relative name
 * null. The string-based constructor stores its arguments exactly as given. Only the xref flags
 * and relative file names can change after construction. The other values are exposed read-only.
 */
using System;

using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Associations are stored side by side, and CollectFilesForCheckOut and the download helpers
    /// pick the side opposite a known guid.
    /// </summary>
    public class ProjectFileAssociation
    {
        /// <summary>
        /// Leaves both documents and versions null. A non-null item must have an OwnerProject with
        /// an OwnerPlantProject, because its part name is looked up there.
        /// </summary>
        public ProjectFileAssociation(PnPProjectFile item1, PnPProjectFile item2, string assoctype)
        {
            m_item1 = string.Empty;
            m_prjpartname1 = string.Empty;
            m_item2 = string.Empty;
            m_prjpartname2 = string.Empty;

            if (item1 != null)
            {
                m_item1 = item1.Guid;
                m_prjpartname1 = item1.OwnerProject.OwnerPlantProject.ProjectPartName(item1.OwnerProject);
                RelativeFileName1 = item1.RelativeFileName;
            }

            if (item2 != null)
            {
                m_item2 = item2.Guid;
                m_prjpartname2 = item2.OwnerProject.OwnerPlantProject.ProjectPartName(item2.OwnerProject);
                RelativeFileName2 = item2.RelativeFileName;
            }

            m_ver1 = null;
            m_doc1 = null;
            m_ver2 = null;
            m_doc2 = null;

            m_type = assoctype;
        }

        /// <summary>
        /// Same derivation as the first constructor, plus the given documents and versions.
        /// SetProjectFileAssociations calls it with item2 null and only doc2 set, producing a side
        /// 2 with an empty guid.
        /// </summary>
        public ProjectFileAssociation(PnPProjectFile item1, DocFile doc1, DocVersion v1, PnPProjectFile item2, DocFile doc2, DocVersion v2, string assoctype)
        {
            m_item1 = string.Empty;
            m_prjpartname1 = string.Empty;
            m_item2 = string.Empty;
            m_prjpartname2 = string.Empty;

            if (item1 != null)
            {
                m_item1 = item1.Guid;
                m_prjpartname1 = item1.OwnerProject.OwnerPlantProject.ProjectPartName(item1.OwnerProject);
                RelativeFileName1 = item1.RelativeFileName;
            }

            if (item2 != null)
            {
                m_item2 = item2.Guid;
                m_prjpartname2 = item2.OwnerProject.OwnerPlantProject.ProjectPartName(item2.OwnerProject);
                RelativeFileName2 = item2.RelativeFileName;
            }

            m_ver1 = v1;
            m_doc1 = doc1;
            m_ver2 = v2;
            m_doc2 = doc2;

            m_type = assoctype;
        }

        /// <summary>
        /// Stores arguments as given without replacing null with empty, and leaves both relative
        /// file names null.
        /// </summary>
        public ProjectFileAssociation(string prjpart1, string itemguid1, DocFile doc1, DocVersion v1, string prjpart2, string itemguid2, DocFile doc2, DocVersion v2, string assoctype)
        {
            m_prjpartname1 = prjpart1;
            m_item1 = itemguid1;
            m_ver1 = v1;
            m_doc1 = doc1;

            m_prjpartname2 = prjpart2;
            m_item2 = itemguid2;
            m_ver2 = v2;
            m_doc2 = doc2;

            m_type = assoctype;
        }

        public string ProjectPartName1
        {
            get
            {
                return m_prjpartname1;
            }

        }

        public string ItemGuid1
        {
            get
            {
                return m_item1;
            }
        }

        public DocFile Doc1
        {
            get
            {
                return m_doc1;
            }
        }

        public DocVersion Ver1
        {
            get
            {
                return m_ver1;
            }
        }

        public string ProjectPartName2
        {
            get
            {
                return m_prjpartname2;
            }

        }

        public string ItemGuid2
        {
            get
            {
                return m_item2;
            }
        }

        public DocFile Doc2
        {
            get
            {
                return m_doc2;
            }
        }

        public DocVersion Ver2
        {
            get
            {
                return m_ver2;
            }
        }

        public string AssocType
        {
            get
            {
                return m_type;
            }
        }

        /// <summary>
        /// No constructor sets these flags, so they start false until assigned.
        /// </summary>
        public bool IsXrefAttach { get; set; }

        public bool IsXrefNested { get; set; }

        public string RelativeFileName1 { get; set; }

        public string RelativeFileName2 { get; set; }

        private string m_prjpartname1;
        private string m_prjpartname2;

        private string m_item1;
        private string m_item2;

        private DocFile m_doc1;
        private DocFile m_doc2;

        private DocVersion m_ver1;
        private DocVersion m_ver2;

        /// <summary>
        /// CollectFilesForCheckOut compares this against "OPC" case-insensitively to skip those
        /// links.
        /// </summary>
        private string m_type; // review OPC, DRL
    }
}
