/*
 * Captures, at the given time, a Cad's import settings, model name, project title and storage
 * location. The constructor delegates to set, which can also refill an existing instance. key
 * joins the folder name and the cad UUID with no separator.
 */
using System;
using static ralveto.Project;

namespace BribeRo
{
    public class ImportTaskDefine
    {
        public DateTime date;
        public string bucketName, folderName, cad_uuid;
        public bool commit;
        public string cad_file_path;
        public string modelName;
        public string project_title;

        public string key
        {
            get
            {
                return folderName + cad_uuid;
            }
        }

        /// <summary>
        /// Values are copied at call time; later changes to the cad are not reflected until set
        /// runs again.
        /// </summary>
        public void set(DateTime date, Cad cad)
        {
            this.date = date;
            var projectRef = cad.project.GetProjectReference();
            bucketName = projectRef.BucketName;
            folderName = projectRef.FolderName;
            cad_uuid = cad.UUID;
            commit = cad.import_local.commit;
            cad_file_path = cad.import_local.cad_file_path;
            modelName = cad.GetModelName();
            project_title = cad.project.Title;
        }
        public ImportTaskDefine(DateTime date, Cad cad)
        {
            set(date, cad);
        }
    }
}
