/*
 * Identifies a project by a cloud bucket name, a local file path, or both, and derives folder and
 * .vimproj paths under the global working folder. There are two notions of sameness: Equals and
 * GetHashCode need matching bucket names and matching file paths, ignoring case and treating null
 * like empty, while EqualsCloudOrLocal matches on whichever identifier both sides have. FilePath
 * and LocalStoragePath can be reassigned, but BucketName changes only through DetachFromCloud.
 */
using System;
using System.IO;

using amazon.lib;
using ralveto;

namespace ralveto {
    public class ProjectReference {
        public string BucketName {
            get;
            private set;
        }

        public string LicenseName {
            get;
            private set;
        }

        /// <summary>
        /// Keeps the path given at construction, while FilePath may be reassigned later.
        /// </summary>
        public string InitialFilePath {
            get;
            private set;
        }

        public string FilePath {
            get;
            set;
        }

        public string LocalStoragePath {
            get;
            set;
        }

        /// <summary>
        /// The project folder name.
        /// </summary>
        public string FolderName {
            get => GetFolderName( FilePath );
        }

        /// <summary>
        /// Returns the file name without its extension, so C:\work\Site.vimproj gives Site; null or
        /// empty input gives null.
        /// </summary>
        public static string GetFolderName( string filePath ) {
            if( string.IsNullOrEmpty( filePath ) ) {
                return null;
            }

            return Path.GetFileNameWithoutExtension( filePath );
        }

        /// <summary>
        /// The reverse of GetFolderName for the working folder: Site gives the working folder
        /// combined with Site.vimproj.
        /// </summary>
        public static string MakeFilePath( string folderName ) {
            if( string.IsNullOrEmpty( folderName ) ) {
                return null;
            }

            return Path.Combine( Utils.GlobalConfig.WorkingFolder, folderName + ".vimproj" );
        }

        /// <summary>
        /// The project directory sits beside its .vimproj file and takes the same name without the
        /// extension.
        /// </summary>
        public static string MakeProjectDir( string folderName ) {
            if( string.IsNullOrEmpty( folderName ) ) {
                return null;
            }

            return Path.Combine( Utils.GlobalConfig.WorkingFolder, folderName );
        }

        public override string ToString() {
            return $"Id='{BucketName}' [{FilePath}]";
        }

        public bool IsCloudProject() {
            return !string.IsNullOrEmpty( BucketName );
        }

        public bool IsLocalStorage => !string.IsNullOrEmpty( LocalStoragePath );

        /// <summary>A reference names a project when it has a bucket name or a file path.</summary>
        public bool IsValid => IsCloudProject() || !string.IsNullOrEmpty( FilePath );

        /// <summary>
        /// When both sides have a bucket name it decides the result and file paths are not
        /// compared. Example: bucket Alpha with path a.vimproj and bucket alpha with path b.vimproj
        /// match here, but Equals rejects them because the paths differ.
        /// </summary>
        public bool EqualsCloudOrLocal( ProjectReference other ) {
            if( other == null )
                return false;
            if( other == this )
                return true;
            if( !string.IsNullOrEmpty( BucketName ) && !string.IsNullOrEmpty( other.BucketName ) )
                return string.Equals( BucketName, other.BucketName, StringComparison.InvariantCultureIgnoreCase );
            if( !string.IsNullOrEmpty( FilePath ) && !string.IsNullOrEmpty( other.FilePath ) )
                return string.Equals( FilePath, other.FilePath, StringComparison.InvariantCultureIgnoreCase );
            return false;
        }

        public override bool Equals( object obj ) {
            if( obj == this ) {
                return true;
            }

            if( !( obj is ProjectReference ) ) {
                return false;
            }

            var that = (ProjectReference)obj;

            bool bucketNameEquals = true;
            // The comparison is skipped only when both sides are null or empty, so a bucket set on
            // one side alone makes them unequal.
            if( !string.IsNullOrEmpty( BucketName ) || !string.IsNullOrEmpty( that.BucketName ) ) {
                bucketNameEquals = string.Equals( BucketName, that.BucketName, StringComparison.InvariantCultureIgnoreCase );
            }
            if( !bucketNameEquals ) {
                return false;
            }

            bool filePathEquals = true;
            if( !string.IsNullOrEmpty( FilePath ) || !string.IsNullOrEmpty( that.FilePath ) ) {
                filePathEquals = string.Equals( FilePath, that.FilePath, StringComparison.InvariantCultureIgnoreCase );
            }

            return filePathEquals;
        }

        /// <summary>
        /// Like Equals, the hash ignores case and treats an empty bucket name or file path the same
        /// as a null one, so references that are equal hash the same.
        /// </summary>
        public override int GetHashCode() {
            var comparer = StringComparer.InvariantCultureIgnoreCase;
            if( !string.IsNullOrEmpty( FilePath ) && !string.IsNullOrEmpty( BucketName ) ) {
                return comparer.GetHashCode( BucketName ) + comparer.GetHashCode( FilePath );
            } else if( !string.IsNullOrEmpty( BucketName ) ) {
                return comparer.GetHashCode( BucketName );
            } else if( !string.IsNullOrEmpty( FilePath ) ) {
                return comparer.GetHashCode( FilePath );
            } else {
                return 0;
            }
        }

        /// <summary>
        /// Stores the arguments as given with no check, so a reference can start with IsValid
        /// false.
        /// </summary>
        public ProjectReference( string bucketName, string filePath, string localStoragePath = null ) {
            BucketName = bucketName;
            InitialFilePath = filePath;
            FilePath = filePath;
            LocalStoragePath = localStoragePath;
        }

        /// <summary>
        /// Builds a file-only reference: the empty BucketName makes IsCloudProject false, and
        /// LocalStoragePath stays null.
        /// </summary>
        public ProjectReference( string filePath ) {
            BucketName = string.Empty;
            InitialFilePath = filePath;
            FilePath = filePath;
        }

        /// <summary>
        /// Copies every property, including LicenseName, which neither other constructor sets.
        /// </summary>
        public ProjectReference( ProjectReference other ) {
            BucketName = other.BucketName;
            LicenseName = other.LicenseName;
            InitialFilePath = other.InitialFilePath;
            FilePath = other.FilePath;
            LocalStoragePath = other.LocalStoragePath;
        }

        /// <summary>
        /// Afterwards IsCloudProject is false, and Equals and hashing treat the null bucket the
        /// same as an empty one.
        /// </summary>
        public void DetachFromCloud() {
            BucketName = null;
        }

        /// <summary>
        /// Only the bucket name and file path are carried; license and local storage path are left
        /// out.
        /// </summary>
        public vim.SProjectReference ToProto() {
            return new vim.SProjectReference() {
                bucketName = BucketName,
                filePath = FilePath,
            };
        }
    }
}
