/*
 * Holds descriptive data about stored files and projects, read either from prefixed metadata
 * headers or from a project list entry.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using RevisionControl = amazon.lib.RevisionControl;

namespace amazon.lib.WebStorage
{

    public class FileInfo
    {
        const string _prefix = "x-amz-meta-";             // necessary prefix to be sure that string is unique
        public string name;
        public string author;
        protected readonly string comments;
        public DateTime date;

        /// <summary>
        /// Tries the prefixed key, then its upper-case form when the first is empty: "name" looks
        /// up "x-amz-meta-name", then "X-AMZ-META-NAME". The result may still be null or empty.
        /// </summary>
        private static string tryGetMetadata ( NameValueCollection metadata, string paramName)
        {
            string name = _prefix + paramName;
            string rv = metadata[name];
            if (string.IsNullOrEmpty(rv))
                rv = metadata[name.ToUpper()];
            return rv;
        }

        /// <summary>
        /// With null metadata every field stays null; date is not set here and keeps its default.
        /// </summary>
        protected FileInfo(NameValueCollection metadata)
        {
            if (metadata != null)
            {
                name = tryGetMetadata(metadata, "name");
                author = tryGetMetadata(metadata, "author");
                comments = tryGetMetadata(metadata, "comments");
            }
        }

        public override string ToString()
        {
            return name + " " + author + " " + comments + " " + date.ToString(CultureInfo.CurrentUICulture);
        }
    }

    public class ProjectInfo : FileInfo
    {
        public string bucketName;
        public string uuid;
        public string version;
        public int revision;
        public int access;

        public string previewLink;
        public string smallPreviewLink;

        public DateTime created;

        public string localStorage; // full path
        public bool suspended;
        public bool archived;

        public bool enableDelete;
        public bool enableArchive;
        public bool enableShare;

        public int licenseId;
        public int licenseRole;

        public ProjectInfo(NameValueCollection metadata = null) : base(metadata) {}

        /// <summary>
        /// With no revision, revision is -1 and version is null. localStorage is set only for local
        /// projects, and each enable flag is true for any nonzero permission value.
        /// </summary>
        internal ProjectInfo(RevisionControl.JListProjects.Item prj) : base(null)
        {
            name = prj.title;
            uuid = prj.uuid;
            archived = prj.archived;
            suspended = prj.frozen;
            access = prj.accessLevel;
            bucketName = prj.id.ToString();
            revision = prj.revision?.number ?? -1;
            version = prj.revision?.project_version;
            author = prj.owner?.fullname;
            date = RevisionControl.getDate(prj.updated);
            previewLink = prj.preview;
            smallPreviewLink = prj.smallPreview;
            created = RevisionControl.getDate(prj.created);
            localStorage = prj.isLocal ? prj.localPath : null;
            enableDelete = prj.deleteProject != 0;
            enableArchive = prj.archiveProject != 0;
            enableShare = prj.shareProject != 0;
            licenseId = prj.license_id;
            // Roles outside 0 to 5 are stored as 0, so 7 becomes 0; the local variable shadows the
            // field until the last assignment.
            int licenseRole = prj.licenseRole;
            if (licenseRole < 0 || licenseRole > 5)
                licenseRole = 0;
            this.licenseRole = licenseRole;
        }


        /// <summary>
        /// Same text as the base version, with the revision number added after the author.
        /// </summary>
        public override string ToString()
        {
            return name + " " + author + " " + revision.ToString(CultureInfo.CurrentUICulture) + " " + comments + " " + date.ToString(CultureInfo.CurrentUICulture);
        }
    }
}
