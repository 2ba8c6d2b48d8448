/*
 * Turns a project's content item into local file paths, read streams and cloud paths. The abstract
 * Content class gets its structure from overridable hooks: Pathes gives the number of slots,
 * contentSubtypeByIndx gives each slot's subtype, and commonPath gives a relative path per
 * subtype. The base class then prefixes a branch folder, normalises the result, roots it under the
 * project folder and opens files read-only. Index-based and subtype-based calls convert into each
 * other, with ContentSubtype.NumElems meaning "no subtype" and -1 meaning "no index". The responce
 * property copies revision id, content id, branch folder and part flag to and from a database
 * response object. ItemContent is a one-slot implementation whose path comes from a stored
 * ItemLocation's file name, and it saves location changes inside a project transaction.
 */
using System;
using System.IO;
using vim;
using ralveto.db;
using amazon;
using amazon.lib;

namespace ralveto
{
    public partial class Project
    {
        public abstract class Content : IContent
        {
            public Project project { get; protected set; }
            public int revision_id { get; set; }
            public int content_id { get; protected set; }
            public bool isPart { get; protected set; }
            /// <summary>
            /// Set only through the responce setter. localPath uses it as the default prefix when
            /// no branch folder is passed.
            /// </summary>
            protected string branch_folder;

            public Content(Project project)
            {
                this.project = project;
            }

            /// <summary>
            /// Returns null by default, so LocalPath, FullLocalPath and CloudPath all yield null
            /// until a subclass overrides it.
            /// </summary>
            protected virtual string commonPath(ContentSubtype subtype) { return null; }

            /// <summary>
            /// An explicit branchFolder takes precedence over the stored branch_folder, even when
            /// it is an empty string, because the test is against null. For example, with path
            /// "a/b.vim", no argument and branch_folder "br1", Path.Combine gives "br1/a/b.vim"
            /// before normalisation. Passing string.Empty leaves the path unprefixed, because
            /// Path.Combine("", p) returns p.
            /// </summary>
            protected virtual string localPath(string path, string branchFolder=null)
            {
                if (string.IsNullOrEmpty(path))
                    return null;

                if (branchFolder != null)
                    path = Path.Combine(branchFolder, path);
                else if (!string.IsNullOrEmpty(branch_folder))
                    path = Path.Combine(branch_folder, path);

                return Utils.PathNormalise(path);
            }

            /// <summary>
            /// The path is built from project.Prj4_FolderPath(), but it is refused while
            /// project.storage is null. In that case a stack trace is logged so the caller can be
            /// found, and null is returned.
            /// </summary>
            protected virtual string fullLocalPath(string localPath)
            {
                if (string.IsNullOrEmpty(localPath))
                    return null;

                if (project.storage == null) {
                    Log.Write("Trying to get fullLocalPath but project.storage is null! Local path: '" + localPath + "'\n" + Environment.StackTrace);
                    return null;
                }
                return Path.Combine(project.Prj4_FolderPath(), localPath);
            }

            protected virtual bool isLocalExist(string fullLocalPath)
            {
                if (string.IsNullOrEmpty(fullLocalPath))
                    return false;

                return File.Exists(fullLocalPath);
            }

            /// <summary>
            /// Opens the file read-only and lets other readers share it. The caller owns the
            /// returned stream and must dispose it. The FileStream constructor throws if the file
            /// is missing.
            /// </summary>
            protected virtual Stream getStream(string fullLocalPath)
            {
                if (string.IsNullOrEmpty(fullLocalPath))
                    return null;

                return new FileStream(fullLocalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }

            public virtual string LocalPath(ContentSubtype subtype, string branchFolder=null)
            {
                return localPath(commonPath(subtype), branchFolder);
            }

            public virtual string FullLocalPath(ContentSubtype subtype, string branchFolder=null)
            {
                return fullLocalPath(LocalPath(subtype,branchFolder));
            }

            /// <summary>
            /// Returns commonPath unchanged: no branch folder and no normalisation, unlike
            /// LocalPath.
            /// </summary>
            public virtual string CloudPath(ContentSubtype subtype)
            {
                return commonPath(subtype);
            }

            public virtual bool IsLocalExist(ContentSubtype subtype, string branchFolder=null)
            {
                return isLocalExist(FullLocalPath(subtype,branchFolder));
            }

            public virtual Stream GetStream(ContentSubtype subtype, string branchFolder=null)
            {
                return getStream(FullLocalPath(subtype,branchFolder));
            }

            /// <summary>
            /// NumElems is the "no such slot" sentinel that every ByIndex method below tests for.
            /// </summary>
            protected virtual ContentSubtype contentSubtypeByIndx(int indx)
            { return ContentSubtype.NumElems; }

            /// <summary>
            /// Scans slots 0 to Pathes()-1 for the first slot whose subtype matches, and returns -1
            /// when none does. The subtype-based overloads pass this -1 straight to the index-based
            /// methods, which must therefore accept it.
            /// </summary>
            public virtual int GetIndexBySubtype(ContentSubtype subtype)
            {
                var num = Pathes();

                for (int i = 0; i < num; i++)
                {
                    if (subtype == contentSubtypeByIndx(i))
                        return i;
                }

                return -1;
            }

            /// <summary>
            /// With the default of 0 slots, every loop over the slots (GetIndexBySubtype, Delete,
            /// IsCloudExist) does nothing.
            /// </summary>
            public virtual int Pathes() { return 0; }

            /// <summary>
            /// Each ByIndex method maps the index to a subtype and then reuses the subtype-based
            /// path chain, so subclasses that override only the hooks get consistent results.
            /// </summary>
            public virtual string LocalPathByIndex(int indx, string branchFolder=null)
            {
                var subtype = contentSubtypeByIndx(indx);
                if (subtype == ContentSubtype.NumElems)
                    return null;

                return LocalPath(subtype, branchFolder);
            }

            public virtual string FullLocalPathByIndex(int indx, string branchFolder=null)
            {
                var subtype = contentSubtypeByIndx(indx);
                if (subtype == ContentSubtype.NumElems)
                    return null;

                return FullLocalPath(subtype, branchFolder);
            }

            public virtual bool IsLocalExistByIndex(int indx, string branchFolder=null)
            {
                var subtype = contentSubtypeByIndx(indx);
                if (subtype == ContentSubtype.NumElems)
                    return false;

                return IsLocalExist(subtype, branchFolder);
            }

            public virtual Stream GetStreamByIndex(int indx, string branchFolder=null)
            {
                var subtype = contentSubtypeByIndx(indx);
                if (subtype == ContentSubtype.NumElems)
                    return null;

                return GetStream(subtype, branchFolder);
            }

            public virtual string CloudPathByIndex(int indx)
            {
                var subtype = contentSubtypeByIndx(indx);
                if (subtype == ContentSubtype.NumElems)
                    return null;

                return CloudPath(subtype);
            }

            public virtual ItemLocation GetLocation(int indx) { return null; }
            public virtual ItemLocation GetLocation(ContentSubtype subtype)
            { return GetLocation(GetIndexBySubtype(subtype)); }

            public virtual bool IsEmpty(int indx) { return false; }

            public virtual bool UpdateLocation(int indx, ItemLocation location) { return false; }

            public virtual bool IsLocalEquals(byte[] otherLocation) { return false; }

            public virtual bool IsCDELink(ContentSubtype subtype) { return IsCDELinkByIndex(GetIndexBySubtype(subtype)); }
            public virtual bool IsCDELinkByIndex(int indx) { return false; }

            public virtual CDELink GetCDELink(ContentSubtype subtype) { return GetCDELinkByIndex(GetIndexBySubtype(subtype)); }
            public virtual CDELink GetCDELinkByIndex(int indx) { return null; }

            /// <summary>
            /// Removes the local file of every slot that is neither empty nor a CDE link. Link
            /// slots are skipped because they have no local copy. Each deletion failure is logged
            /// and the loop continues with the next slot. A null path makes File.Delete throw, and
            /// that exception is caught and logged like any other.
            /// </summary>
            public virtual void Delete(string branchFolder=null)
            {
                var num = Pathes();
                for (int i = 0; i < num; i++)
                {
                    if (IsEmpty(i) || IsCDELinkByIndex(i))
                        continue;

                    try {
                        File.Delete(FullLocalPathByIndex(i, branchFolder));
                    }
                    catch (Exception e)         { Log.Write(e.ToString()); }
                }
            }

            public virtual long FilesSize { get { return 0; } }

            /// <summary>
            /// The getter builds a new Responce on every call, so changing the returned object does
            /// not change this content. The setter copies the same four fields back in.
            /// </summary>
            public virtual ralveto.db.Responce responce
            {
                get
                {
                    var res = new ralveto.db.Responce()
                    {
                        project_revision_id = revision_id,
                        content_id = content_id,
                        branch_folder = branch_folder,
                        isPart = isPart
                    };

                    return res;
                }

                set
                {
                    revision_id = value.project_revision_id;
                    content_id = value.content_id;
                    branch_folder = value.branch_folder;
                    isPart = value.isPart;
                }
            }

            public virtual bool RequiredForOpenProject => false;

            public virtual bool RequiredForLoad3D => false;

            /// <summary>
            /// Returns false as soon as a non-link slot has a location whose cloud_flags lacks the
            /// CLOUD_EXIST bit. Slots without a location are ignored. For example, a single slot
            /// with cloud_flags 0 gives false, and content with no slots gives true.
            /// </summary>
            public bool IsCloudExist()
            {
                var num = this.Pathes();
                for (int i = 0; i < num; i++)
                {
                    if (this.IsCDELinkByIndex(i))
                        continue;

                    var loc = this.GetLocation(i);
                    if (loc != null)
                    {
                        if ((loc.cloud_flags & (int)ItemLocation.Flags.CLOUD_EXIST) == 0)
                            return false;
                    }
                    else
                        continue;
                }

                return true;
            }
        }

        /// <summary>
        /// Groups a cloud path, a local path, a location and the content they belong to.
        /// </summary>
        public class RequestContentItem
        {
            public string cloudPath;
            public string localPath;
            public vim.ItemLocation location;
            public ralveto.Project.IContent content;
        }

        /// <summary>
        /// Has exactly one slot, index 0. Every index other than 0 is treated as empty or absent,
        /// including the -1 returned by GetIndexBySubtype.
        /// </summary>
        public class ItemContent : Content
        {
            ItemLocation location;
            string folder_prefix;

            /// <summary>
            /// Runs the other constructor first, so folder_prefix is already set when the responce
            /// setter deserialises the location.
            /// </summary>
            public ItemContent(Project project, Responce responce, string folder_prefix = null) : this(project, folder_prefix) { this.responce = responce; }

            public ItemContent(Project project, string folder_prefix=null) : base(project)
            { this.folder_prefix = folder_prefix; }

            public override int Pathes() { return 1; }

            /// <summary>
            /// Slot 0 counts as empty when there is no location or its file name is null or empty.
            /// Delete then skips it.
            /// </summary>
            public override bool IsEmpty(int indx)
            {
                if (indx != 0)
                    return true;

                return string.IsNullOrEmpty(location?.file_name);
            }

            /// <summary>
            /// Puts folder_prefix between the branch folder and the file name. For example, branch
            /// folder "b", prefix "p" and "x.bin" become "b/p/x.bin".
            /// </summary>
            protected override string localPath(string path, string branchFolder=null)
            {
                if (path == null)
                    return null;

                var sss = path;
                if(!string.IsNullOrEmpty(folder_prefix))
                    sss = Path.Combine(folder_prefix, path);

                return base.localPath(sss, branchFolder);
            }

            /// <summary>
            /// Reads the path from location.file_name instead of commonPath, so the base subtype
            /// lookup is bypassed for this class.
            /// </summary>
            public override string LocalPathByIndex(int indx, string branchFolder=null)
            {
                if (indx != 0)
                    return null;

                return localPath(location.file_name, branchFolder);
            }

            public override string FullLocalPathByIndex(int indx, string branchFolder=null)
            {
                return fullLocalPath(LocalPathByIndex(indx, branchFolder));
            }

            public override bool IsLocalExistByIndex(int indx, string branchFolder=null)
            {
                return isLocalExist(FullLocalPathByIndex(indx, branchFolder));
            }

            public override Stream GetStreamByIndex(int indx, string branchFolder=null)
            {
                return getStream(FullLocalPathByIndex(indx, branchFolder));
            }

            /// <summary>
            /// Passes string.Empty so that the stored branch folder is not applied, while
            /// folder_prefix and normalisation still are.
            /// </summary>
            public override string CloudPathByIndex(int indx)
            {
                return LocalPathByIndex(indx, string.Empty);
            }

            public override ItemLocation GetLocation(int indx)
            {
                if (indx != 0)
                    return null;

                return location;
            }

            /// <summary>
            /// Assigns the field before the transaction, because the responce getter inside it
            /// serialises this.location into resp.location. That value is then written to the
            /// database Content row identified by content_id. The method returns true only if the
            /// commit result is Ok. The in-memory location keeps the new value even when the commit
            /// fails.
            /// </summary>
            public override bool UpdateLocation(int indx, ItemLocation location)
            {
                if (indx != 0)
                    return false;

                this.location = location;
                var res = project.try_transaction_commit((dbc) =>
                {
                    var resp = responce;
                    var c = dbc.Find<ralveto.db.Content>(content_id);
                    Project.Update(dbc, c, resp.location);
                    return ResultInfo.Ok;
                });

                return res.res == Result.Ok;
            }

            /// <summary>
            /// Null bytes are compared as a null location. If the bytes cannot be deserialised, the
            /// error is logged and the method returns false.
            /// </summary>
            public override bool IsLocalEquals(byte[] otherLocation)
            {
                ItemLocation otherLoc = null;
                if (otherLocation != null)
                {
                    try
                    {
                        otherLoc = ItemLocation.Deserialize(otherLocation);
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                        return false;
                    }
                }

                return (ItemLocation.IsLocalEquals(location, otherLoc));
            }

            /// <summary>
            /// The size of the single stored location, or 0 when there is none.
            /// </summary>
            public override long FilesSize { get { return location?.size ?? 0; } }

            /// <summary>
            /// Extends the base response with the serialised location. The setter replaces the
            /// location only when the incoming bytes are not null; otherwise the previous location
            /// is kept.
            /// </summary>
            public override Responce responce
            {
                get
                {
                    var resp = base.responce;
                    if (location != null)
                        resp.location = ItemLocation.SerializeToBytes(location);

                    return resp;
                }

                set
                {
                    base.responce = value;

                    if (value.location != null)
                        this.location = ItemLocation.Deserialize(value.location);
                }
            }

            public override bool RequiredForOpenProject => true;

            public override bool RequiredForLoad3D => true;
        }
    }
}
