/*
 * Holds the inputs for creating a project: name, description, project and drawing folders, a
 * database link, a template project and an owning plant project. Each value is exposed as a plain
 * get/set property with no validation.
 */
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.ProjectManager
{
    public class CreateProjectSettings
    {
        private string m_name;
        private string m_desc;
        private string m_prjdir;
        private string m_dwgdir;
        private PnPDatabaseLink m_link;
        private Project m_template;
        private PlantProject m_owner;

        /// <summary>
        /// Only the three object references are set to null here; the four strings keep their
        /// default null until a caller assigns them, so code reading these settings must allow any
        /// of the seven values to be null.
        /// </summary>
        public CreateProjectSettings()
        {
            m_link = null;
            m_template = null;
            m_owner = null;
        }

        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public string Description
        {
            get { return m_desc; }
            set { m_desc = value; }
        }

        public string ProjectFolder
        {
            get { return m_prjdir; }
            set { m_prjdir = value; }
        }

        public string DrawingFolder
        {
            get { return m_dwgdir; }
            set { m_dwgdir = value; }
        }

        public PnPDatabaseLink DatabaseLink
        {
            get { return m_link; }
            set { m_link = value; }
        }

        public Project Template
        {
            get { return m_template; }
            set { m_template = value; }
        }

        public PlantProject Owner
        {
            get { return m_owner; }
            set { m_owner = value; }
        }
    }
}
