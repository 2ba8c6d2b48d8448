/*
 * Nested Project types that keep scene and sheet content and the folder and sheet document parts
 * in step with the rows they come from. Each content class holds a deserialized location object
 * beside the byte location in its responce: the setter decodes the bytes and the getter re-encodes
 * the object over them. Index accessors turn each item's file name into a local or cloud path.
 * UpdateLocation changes an item in memory and then rewrites the stored bytes in a committed
 * transaction. A responce has to be assigned before the index accessors find any items.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using amazon.lib;
using Microsoft.IO;
using System.Threading.Channels;
using Sentry;
using SQLite;
using ralveto.db;
using Environment = System.Environment;
using Fs = System.IO.File;

namespace ralveto
{
    public partial class Project : IDisposable
    {
        public partial class UserProperties
        {
            public enum StoragePropId
            {
                CommitUUID = 1,
                UpdateUUID = 2,
            }
        }



        /// <summary>
        /// Scene description content whose data object is decoded from the responce location; it is
        /// needed both to open the project and to load 3D.
        /// </summary>
        public class SceneDesc : Content
        {
            private vim.SceneDescContent data;

            public vim.SceneDescContent Data => data;

            
            #region Content implementation

            public override bool IsLocalEquals(byte[] otherLocation)
            {
                // Reading responce re-serializes data, so this compares freshly encoded bytes of
                // the current data with the given bytes.
                return Utils.IsEquals(responce.location, otherLocation);
            }

            /// <summary>
            /// The getter writes the encoded data over the base location whenever data exists, so
            /// edits to Data reach the responce; the setter keeps the previous data when the new
            /// location is null.
            /// </summary>
            public override Responce responce {
                get {
                    var r = base.responce;
                    if (data != null)
                        r.location = vim.SceneDescContent.SerializeToBytes(data);
                    return r;
                }
                set {
                    base.responce = value;
                    if (value.location != null)
                        data = vim.SceneDescContent.Deserialize(value.location);
                }
            }

            public override bool RequiredForOpenProject => true;
            public override bool RequiredForLoad3D => true;

            #endregion

            /// <summary>
            /// Chaining to this(project) builds the base first, so the responce assignment below
            /// runs the overridden setter and decodes data.
            /// </summary>
            public SceneDesc(Project project, Responce responce) : this(project)
            {
                this.responce = responce;
            }

            public SceneDesc(Project project) : base(project) { }

        }
        
        public class Folder : DocumentPart
        {
            public enum SubTypeEnum {
                View,
                Sheet
            };

            #region IDocument implementation

            /// <summary>
            /// On the main revision nothing is written and false is returned; otherwise the base
            /// save runs only if something changed, and a failed base save becomes SQLError, making
            /// IsOk false.
            /// </summary>
            public override bool SaveChanges()
            {
                if (project.CurrentProjectRevIsMain()) return false;

                return project.try_transaction_commit(dbc => {
                    if (base.IsChanged()) {
                        if (!base.SaveChanges())
                            return new ResultInfo(Result.SQLError);
                    }

                    return ResultInfo.Ok;
                }).IsOk;
            }

            /// <summary>
            /// Folders have no revisions: selecting one yields null and restoring one yields false.
            /// </summary>
            public override IDocument SelectRevision(ProjectRev revision)
            {
                return null;
            }

            public override bool RestoreRevision(ProjectRev revision)
            {
                return false;
            }

            /// <summary>
            /// Runs only when the documents cache is on. If this UUID is cached, the row is re-read
            /// in a rollback transaction; a cached entry with a different part_id or id is left
            /// alone. A missing row removes the folder from the cache, and a changed location
            /// replaces the responce and reports a Path change. If the UUID is not cached,
            /// GetFolder is called and its result is discarded.
            /// </summary>
            public override void UpdateAfterSynk()
            {
                if (project.isDocumentsCacheEnabled()) {
                    IDocument cacheIDoc = project.documentsCacheGet(UUID);
                    if (cacheIDoc != null) {
                        project.try_transaction_rollback(dbc => {
                            Responce r;
                            if (IsPart) {
                                if (part_id != (cacheIDoc as DocumentPart)?.part_id) return ResultInfo.Ok;
                                r = project.queryDocumentPartExistPath(part_id, null);
                            } else {
                                if (id != (cacheIDoc as Document)?.id) return ResultInfo.Ok;
                                r = project.queryDocumentExistPath(id, null);
                            }

                            if (r == null) {
                                project.documentsCacheRemove(external_uuid, this, true);
                                return ResultInfo.Ok;
                            }

                            var fields = DocumentChange.Field.None;
                            if (!Utils.IsEquals(r.location, responce.location)) {
                                fields |= DocumentChange.Field.Path;
                                // Keeps the part flag on the row that was read before replacing
                                // the old response with it.
                                r.isPart = IsPart;
                                responce = r;
                            }

                            if (fields != DocumentChange.Field.None)
                                project.documentsCacheChange(UUID, this, fields, null, true);
                            return ResultInfo.Ok;
                        });
                    } else {
                        project.GetFolder(UUID, null);
                    }
                }
            }

            #endregion

            #region Folder implementation

            /// <summary>
            /// Only sheet_tiles maps to Sheet; every other path subtype, including the default, is
            /// View.
            /// </summary>
            public SubTypeEnum SubType =>
                path_sub_type == DocumentContentSubType.sheet_tiles
                    ? SubTypeEnum.Sheet
                    : SubTypeEnum.View;
            
            /// <summary>
            /// A folder that is not a part is read-only.
            /// </summary>
            public bool IsReadOnly => !IsPart;

            #endregion

            public Folder(Project project, Responce responce) : this(project)
            {
                this.responce = responce;
            }

            /// <summary>
            /// Private, so outside code can build a folder only from a responce.
            /// </summary>
            private Folder(Project project) : base(project)
            {
            }
        }

        /// <summary>
        /// Viewer scene content made of a list of item locations, each naming one file under the
        /// scene subfolder.
        /// </summary>
        public class ViewerSceneContent : Content
        {
            private vim.ItemsLocation location;
            
            /// <summary>
            /// An out-of-range index is logged and gives null rather than throwing; every index
            /// accessor below relies on this.
            /// </summary>
            private vim.ItemLocation getPart(int indx)
            {
                var sz = Pathes();
                if (indx < 0 || indx >= sz) {
                    Log.Write("ViewerSceneContent.getPart : indx {0} not in range [0,{1}]", indx, sz);
                    return null;
                }

                return location.items[indx];
            }
            #region Content implementation

            protected virtual string sub_folder => ".scene/viewer";
            /// <summary>
            /// With no location the count is 0, so getPart rejects every index before touching the
            /// null location.
            /// </summary>
            public override int Pathes() => location != null ? location.items.Count : 0;

            /// <summary>
            /// With file_name "a.bin", the path passed on is ".scene/viewer" combined with "a.bin";
            /// an empty sub_folder skips the prefix and passes the name unchanged.
            /// </summary>
            protected override string localPath(string path, string branchFolder=null)
            {
                if (path == null)
                    return null;
                if (string.IsNullOrEmpty(sub_folder))
                    return base.localPath(path, branchFolder);
                return base.localPath(Path.Combine(sub_folder, path), branchFolder);
            }

            public override string LocalPathByIndex(int indx, string branchFolder = null)
            {
                var part = getPart(indx);
                if (part == null) return null;
                return localPath(part.file_name, branchFolder);
            }

            public override string FullLocalPathByIndex(int indx, string branchFolder = null)
            {
                return fullLocalPath(LocalPathByIndex(indx, branchFolder));
            }

            public override bool IsLocalExistByIndex(int indx, string branchFolder = null)
            {
                return isLocalExist(FullLocalPathByIndex(indx, branchFolder));
            }

            public override Stream GetStreamByIndex(int indx, string branchFolder = null)
            {
                return getStream(FullLocalPathByIndex(indx, branchFolder));
            }

            /// <summary>
            /// The cloud path is the local path built with an empty string, not null, as the branch
            /// folder.
            /// </summary>
            public override string CloudPathByIndex(int indx)
            {
                return LocalPathByIndex(indx, string.Empty);
            }

            public override vim.ItemLocation GetLocation(int indx)
            {
                return getPart(indx);
            }

            /// <summary>
            /// Out-of-range indices and items without a file name both count as empty.
            /// </summary>
            public override bool IsEmpty(int indx)
            {
                var loc = GetLocation(indx);
                if (loc == null) return true;
                return string.IsNullOrEmpty(loc.file_name);
            }
            
            /// <summary>
            /// The item is replaced in memory before the transaction starts and stays replaced even
            /// when the commit fails.
            /// </summary>
            public override bool UpdateLocation(int indx, vim.ItemLocation location)
            {
                var sz = Pathes();
                if (indx < 0 || indx >= sz) return false;
                this.location.items[indx] = location;
                return project.try_transaction_commit(dbc => {
                    // Reading responce re-serializes the location, so the stored bytes include the
                    // item just replaced.
                    var r = responce;
                    var c = dbc.Find<ralveto.db.Content>(content_id);
                    Project.Update(dbc, c, r.location);
                    return ResultInfo.Ok;
                }).IsOk;
            }

            /// <summary>
            /// Null bytes are compared as a null location; bytes that fail to decode are logged and
            /// count as not equal.
            /// </summary>
            public override bool IsLocalEquals(byte[] otherLocation)
            {
                vim.ItemsLocation otherLoc = null;
                if (otherLocation != null) {
                    try {
                        otherLoc = vim.ItemsLocation.Deserialize(otherLocation);
                    } catch (Exception e) {
                        Log.Write(e.ToString());
                        return false;
                    }
                }
                
                return vim.ItemsLocation.IsLocalEquals(location, otherLoc);
            }
            
            public override long FilesSize => location?.FilesSize ?? 0;
            /// <summary>
            /// Same pattern as SceneDesc: the getter encodes location over the base bytes and the
            /// setter decodes only non-null bytes.
            /// </summary>
            public override Responce responce {
                get {
                    var r = base.responce;
                    if (location != null)
                        r.location = vim.ItemsLocation.SerializeToBytes(location);
                    return r;
                }
                set {
                    base.responce = value;
                    if (value.location != null)
                        location = vim.ItemsLocation.Deserialize(value.location);
                }
            }

            /// <summary>
            /// Not needed to open the project, only to load 3D.
            /// </summary>
            public override bool RequiredForOpenProject => false;
            public override bool RequiredForLoad3D => true;
            
            #endregion
            
            public ViewerSceneContent(Project project, Responce responce) : this(project)
            {
                this.responce = responce;
            }

            public ViewerSceneContent(Project project) : base(project) { }
        }

          /// <summary>
          /// Property variant of viewer content whose empty sub_folder makes localPath use file
          /// names without the ".scene/viewer" prefix.
          /// </summary>
          public class ViewerScenePropsContent : ViewerSceneContent
        {
            protected override string sub_folder => string.Empty;

            public ViewerScenePropsContent(Project project, Responce responce) : this(project)
            {
                this.responce = responce;
            }

            public ViewerScenePropsContent(Project project) : base(project) { }
        }


        
		/// <summary>
		/// Sheet content with exactly three items, ordered preview, sheet body and meta at indices
		/// 0, 1 and 2.
		/// </summary>
		public sealed class SheetContent : Content
        {
            public const int SheetLocationVersion = 1;
            public const int PathsCount = 3;

            public const string ThumbnailsFolder = ".thumbnails";
            public const string MetaFolder = ".meta";
            public const string MetaFileExtension = ".bin";

            private vim.SheetLocation _location;

            public vim.SheetLocation location => _location;

            private vim.SSheet _sheet;
            
            public vim.SSheet sheet => _sheet;

            private static readonly int[] _indexByContentSubType;

            /// <summary>
            /// Builds the subtype-to-index table: six slots indexed by the subtype's integer value,
            /// all set to -1, then Preview, Sheet and Meta filled with 0, 1 and 2 through
            /// ContentSubTypeByIndex. For example Sheet maps to 1, and any subtype without a slot
            /// stays -1.
            /// </summary>
            static SheetContent()
            {
                _indexByContentSubType = new int[6];
                for (int idx = 0; idx < _indexByContentSubType.Length; ++idx) {
                    _indexByContentSubType[idx] = -1;
                }
                
                for (int idx = 0; idx < PathsCount; ++idx) {
                    ContentSubtype subtype = ContentSubTypeByIndex(idx);
                    _indexByContentSubType[(int) subtype] = idx;
                }
            }

            /// <summary>
            /// Replaces only the cached sheet; it reaches the stored location the next time
            /// responce is read, because the getter copies sheet into the location.
            /// </summary>
            public void _setSSheet(vim.SSheet newSheet)
            {
                _sheet = newSheet;
            }

            /// <summary>
            /// Fixed by the constructor; it picks the ".tiles" subfolder for the body path in
            /// commonPath.
            /// </summary>
            public Sheet.BodyTypeEnum BodyType { get; private set; }
            
            #region Content implementation

            /// <summary>
            /// A subtype whose integer value is 6 or more is outside the table and throws
            /// IndexOutOfRangeException.
            /// </summary>
            public override int GetIndexBySubtype(ContentSubtype subtype) => _indexByContentSubType[(int) subtype];

            public override int Pathes() => PathsCount;
            
            protected override ContentSubtype contentSubtypeByIndx(int indx)
                => ContentSubTypeByIndex(indx);

            /// <summary>
            /// Any index outside 0 to 2 gives NumElems.
            /// </summary>
            public static ContentSubtype ContentSubTypeByIndex(int idx)
            {
                switch (idx) {
                    case 0:
                        return ContentSubtype.Preview;
                    case 1:
                        return ContentSubtype.Sheet;
                    case 2:
                        return ContentSubtype.Meta;
                    default:
                        return ContentSubtype.NumElems;
                }
            }
            
            public override vim.ItemLocation GetLocation(int indx)
            {
                if (indx < 0 || _location?.items == null || indx >= _location.items.Count)
                    return null;
                return _location.items[indx];
            }

            /// <summary>
            /// A null location also clears the sheet.
            /// </summary>
            public void setLocation(vim.SheetLocation location)
            {
                _location = location;
                _sheet = location?.sheet;
            }
			
            public override bool IsLocalEquals(byte[] otherLocation)
            {
                vim.SheetLocation otherLoc = null;
                if (otherLocation != null) {
                    try {
                        otherLoc = vim.SheetLocation.Deserialize(otherLocation);
                    } catch (Exception e) {
                        Log.Write(e.ToString());
                        return false;
                    }
                }

                return vim.SheetLocation.IsLocalEquals(location, otherLoc);
            }

            /// <summary>
            /// An item that is a CDE link counts as non-empty even without a file name.
            /// </summary>
            public override bool IsEmpty(int indx)
            {
                if (indx < 0 || _location?.items == null || indx >= _location.items.Count)
                    return true;

                if (IsCDELinkByIndex(indx))
                    // This item don't  contain a file when CDELink is true
                    return false;
                
                return string.IsNullOrEmpty(_location.items[indx].file_name);
            }

            /// <summary>
            /// "A101.pdf" becomes ".thumbnails" combined with "A101.png".
            /// </summary>
            public static string GetThumbnailFileName(string sheetDocFileName)
            {
                return Path.Combine(ThumbnailsFolder, Path.ChangeExtension(sheetDocFileName, ".png"));
            }

            /// <summary>
            /// "A101.pdf" becomes ".meta" combined with "A101.bin".
            /// </summary>
            public static string GetMetaFileName(string sheetDocFileName)
            {
                return Path.Combine(MetaFolder, Path.ChangeExtension(sheetDocFileName, MetaFileExtension));
            }
            

            /// <summary>
            /// Builds a path relative to the project under ".sheets". For a Tiles body and file
            /// "x.png", the Sheet subtype gives ".sheets/.tiles/x.png"; Preview and Meta go under
            /// ".sheets/.thumbnails" and ".sheets/.meta". The result goes through
            /// Utils.PathNormalise.
            /// </summary>
            protected override string commonPath(ContentSubtype subtype)
            {
                var idx = GetIndexBySubtype(subtype);
                // An idx of -1 from an unmapped subtype gives null, as does an index past the end.
                if (_location?.items is null || idx < 0 || idx >= _location.items.Count) {
                    return null;
                }

                string fileName = _location.items[idx].file_name;
                if (string.IsNullOrEmpty(fileName)) {
                    return null;
                }

                string rPath;

                switch (subtype) {
                    case ContentSubtype.Preview:
                        rPath = Path.Combine(".sheets", ThumbnailsFolder, fileName);
                        break;
                    case ContentSubtype.Sheet:
                        if (BodyType == Sheet.BodyTypeEnum.Tiles) {
                            rPath = Path.Combine(".sheets/.tiles", fileName);
                        } else {
                            rPath = Path.Combine(".sheets/", fileName);
                        }

                        break;
                    case ContentSubtype.Meta:
                        rPath = Path.Combine(".sheets", MetaFolder, fileName);
                        break;
                    default:
                        return null;
                }

                return Utils.PathNormalise(rPath);
            }

            public string CommonPath(ContentSubtype subtype) { return commonPath(subtype); }

            /// <summary>
            /// Always uses ".sheets/" whatever the BodyType, and has no bounds checks, so it needs
            /// a location with at least two items.
            /// </summary>
            public string GetPathToSourceImage()
            {
                var idx = GetIndexBySubtype(ContentSubtype.Sheet);

                string fileName = _location.items[idx].file_name;
                string rPath = Path.Combine(".sheets/", fileName);
                return fullLocalPath(localPath(rPath));
            }

            /// <summary>
            /// Same flow as ViewerSceneContent.UpdateLocation, but the row is read as
            /// DocumentContent and success is checked as res == Result.Ok.
            /// </summary>
            public override bool UpdateLocation(int indx, vim.ItemLocation location)
            {

                if (indx < 0 || this._location?.items == null || indx >= this._location.items.Count) {
                    return false;
                }

                this._location.items[indx] = location;
                return project.try_transaction_commit(dbc => {
                    var r = responce;
                    var c = dbc.Find<DocumentContent>(content_id);
                    Project.Update(dbc, c, r.location);
                    return ResultInfo.Ok;
                }).res == Result.Ok;
            }

            public override long FilesSize => _location?.FilesSize ?? 0;
            /// <summary>
            /// Neither accessor checks for null. Reading needs a location already set, and it
            /// copies sheet into the location before encoding. The setter passes value.location
            /// straight to Deserialize and reads sheet from the result.
            /// </summary>
            public override Responce responce {
                get {
                    var r = base.responce;
                    _location.sheet = sheet;
                    r.location = vim.SheetLocation.SerializeToBytes(_location);
                    return r;
                }
                set {
                    base.responce = value;
                    _location = vim.SheetLocation.Deserialize(value.location);
                    _sheet = _location.sheet;
                }
            }

            /// <summary>
            /// Out-of-range indices and a missing location report no link.
            /// </summary>
            public override bool IsCDELinkByIndex(int indx)
            {
                if (indx < 0 || this._location?.items == null || indx >= this._location.items.Count) {
                    // Whatever it is we know it doesn't contain a link ...
                    return false;
                }

                return _location.items[indx].IsCDELink;
            }

            /// <summary>
            /// Out-of-range indices give null; otherwise the item builds the link with this
            /// project.
            /// </summary>
            public override CDELink GetCDELinkByIndex(int indx)
            {
                if (indx < 0 || this._location?.items == null || indx >= this._location.items.Count) {
                    // Whatever it is we know it doesn't contain a link ...
                    return null;
                }

                return _location.items[indx].GetCDELink(project);
            }

            #endregion

            /// <summary>
            /// BodyType is set by the chained constructor before the responce is decoded.
            /// </summary>
            public SheetContent(Project project, Sheet.BodyTypeEnum bodyType, Responce responce):
                this(project, bodyType)
            {
                this.responce = responce; 
            }

            public SheetContent(Project project, Sheet.BodyTypeEnum bodyType) : base(project)
            {
                BodyType = bodyType;
            }

            public override String ToString()
            {
                // Falls back to "Unknown sheet" while no sheet has been decoded.
                return sheet == null ? "Unknown sheet" : sheet.GetName();
            }
        }


        /// <summary>
        /// Says which part of a sheet body changed: a viewport, a user viewport, a binding or the
        /// meta data.
        /// </summary>
        public sealed class SheetBodyChange : IDocumentBodyChange
        {
            public enum ChangeType {
                Viewport, UserViewport, Binding, Meta
            }

            public ChangeType Change { get; set; }
        }

        public sealed partial class Sheet : DocumentPart
        {
            /// <summary>
            /// Description key whose value, when present, overrides the sheet name in
            /// GetEditableName.
            /// </summary>
            public const string descKey = "descriptionTitle";

            private vim.Transform_d _transform;

            /// <summary>
            /// Body types other than Tiles, PDF and DWF map to UNKNOWN.
            /// </summary>
            public static vim.SSheet.SheetType SSheetType(BodyTypeEnum bodyType)
            {
                switch (bodyType)
                {
                    case BodyTypeEnum.Tiles:
                        return vim.SSheet.SheetType.Tiles;
                    case BodyTypeEnum.PDF:
                        return vim.SSheet.SheetType.Pdf;
                    case BodyTypeEnum.DWF:
                        return vim.SSheet.SheetType.Dwf;
                    default:
                        return vim.SSheet.SheetType.UNKNOWN;
                }
            }

            /// <summary>
            /// The extension is lower-cased first, so "Plan.PDF" gives sheet_pdf. ".dwf", ".dwfx"
            /// and ".xps" all give sheet_dwf, and null, empty or unknown paths give _default.
            /// ".png" gives sheet_tiles, which Folder.SubType treats as Sheet.
            /// </summary>
            public static DocumentContentSubType SubType(string path)
            {
                if (string.IsNullOrEmpty(path)) return DocumentContentSubType._default;
                string ext = Path.GetExtension(path).ToLower();
                switch (ext) {
                    case ".png":
                        return DocumentContentSubType.sheet_tiles;
                    case ".pdf":
                        return DocumentContentSubType.sheet_pdf;
                    case ".dwf":
                    case ".dwfx":
                    case ".xps":
                        return DocumentContentSubType.sheet_dwf;
                    default:
                        return DocumentContentSubType._default;
                }
            }

            /// <summary>
            /// Only viewports with a crop box are returned; a null sheet or a null viewport list
            /// gives an empty sequence.
            /// </summary>
            public IEnumerable<vim.SViewPort> GetOverlayViewports()
            {
                return sheet?
                          .viewPorts?
                          .Where(vp => vp.cropBox != null)
                      ?? Array.Empty<vim.SViewPort>();
            }

            public SheetContent body { get; private set; }

            public override IContent Body => body;

            /// <summary>
            /// A null body or a null location for the Sheet index gives null.
            /// </summary>
            public string CdeProvider => body?.GetLocation(body.GetIndexBySubtype(ContentSubtype.Sheet))?.cde_provider;
            
            /// <summary>
            /// Same lookup as CdeProvider, reading the file id of the sheet item instead.
            /// </summary>
            public string CdeFileId => body?.GetLocation(body.GetIndexBySubtype(ContentSubtype.Sheet))?.cde_file_id;
            
            /// <summary>
            /// Editable sheet number.
            /// </summary>
            public string GetEditableNumber()
            {
                // The last element of path is the number; an empty path gives the default value.
                return path.LastOrDefault();
            }
            public string GetEditableNumber(out bool changedByUser)
            {
                var number = GetEditableNumber();
                // Reported as changed whenever the number differs from the sheet's own number,
                // which includes a null sheet with a non-null number.
                changedByUser = number != sheet?.number;
                return number;
            }
            /// <summary>
            /// Editable sheet name.
            /// </summary>
            public string GetEditableName()
            {
                // A description stored under descKey wins; otherwise the decoded sheet's name is
                // used.
                return GetDesc(descKey) ?? sheet?.name;
            }
            public string GetEditableName(out bool changedByUser)
            {
                var name = GetEditableName();
                changedByUser = name != sheet?.name;
                return name;
            }

            #region Document<ProjectBody> implementation

            /// <summary>
            /// Adds the body's revision id to the base list when a body exists.
            /// </summary>
            protected override List<int> getContentRevisionIds()
            {
                var res = base.getContentRevisionIds();
                if (Body != null) res.Add(Body.revision_id);
                return res;
            }

            /// <summary>
            /// Unlike Folder, a sheet revision is loaded through project.GetSheet for this UUID.
            /// </summary>
            public override IDocument SelectRevision(ProjectRev revision)
            {
                return project.GetSheet(UUID, revision);
            }

            #endregion
        }
    }
}
