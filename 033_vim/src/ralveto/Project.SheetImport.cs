/*
 * Turns one imported sheet into database rows and gathers a project's stored content.
 * SheetImportContext.InsertSheetContents resolves the document id, then calls CreatePathContent
 * and BuildSheetBodyContent to build a path row and a body row with their serialized locations,
 * and writes both only when the document has no path content yet. AllContentCollector walks
 * content, document and document-part types in fixed numeric ranges, queries each through project,
 * and appends every object the create methods return to all_content. The remaining declarations
 * are the flag and subtype enums and the IContent and IDocument interfaces through which that
 * content is read.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Path = System.IO.Path;
using Result = amazon.lib.Result;
using ResultInfo = amazon.lib.ResultInfo;
using SQLite;

namespace ralveto {
    public partial class Project : IDisposable {
        private sealed partial class SheetImportContext {
            /// <summary>
            /// Builds the body DocumentContent row for a sheet and its location blob. The location
            /// is a SheetLocation whose items are filled by slot: 0 from thumbPath, 1 from
            /// sourceFilePath and 2 from metaPath, the last only when a meta file exists and the
            /// sheet is not a tiles sheet; each filled item keeps only a bare file name and has
            /// cloud_flags cleared.
            /// </summary>
            internal void BuildSheetBodyContent( int documentId, Sheet sheet, out db.DocumentContent bodyContent, out byte[] bodyContentLocation ) {
                // Every later edit (source name, trimmed descriptions, source-name update) goes to
                // the sheet returned by CopySheet, and that sheet is what gets serialized.
                vim.SSheet importedSheet = Project.CopySheet( sSheetImport );
                // sheet and its inner sheet may both be null, as when the project has no sheet for
                // this guid yet; the source name is replaced only when an existing sheet supplies
                // one.
                string sourceName = sheet?.sheet?.GetSourceName();
                if( sourceName != null ) {
                    importedSheet.SetSourceName( sourceName );
                }

                // Drops descriptions whose key or value is longer than 64 characters, but keeps
                // SOURCE_FILE whatever its length; a null key or value counts as not too long.
                // Example: key NOTE with a 100-character value is removed, while key SOURCE_FILE
                // with the same value stays.
                importedSheet.desc?.descriptions?.RemoveAll( x =>
                    ( x.value?.Length > 64 || x.key?.Length > 64 ) && x?.key != "SOURCE_FILE" );

                // Runs after the trimming, so entries it writes are not subject to the
                // 64-character filter.
                Project.sourceNameWriter.UpdateOnImportFromCad( importedSheet, sSheetImport.OwningFilename, sSheetImport.RevitFilename );

                // sub_type comes from the source file path, and it decides below whether the sheet
                // is handled as tiles.
                bodyContent = new db.DocumentContent() {
                    document_id = documentId,
                    project_revision_id = project.currentProjectRev.id,
                    type = db.DocumentContentType.body,
                    sub_type = Sheet.SubType( sourceFilePath )
                };

                // Tiles sheets never get a meta item even when metaPath exists, so their items
                // list has two entries.
                bool tilesSheet = bodyContent.sub_type == db.DocumentContentSubType.sheet_tiles;
                bool hasMeta = !tilesSheet && !string.IsNullOrEmpty( metaPath ) && File.Exists( metaPath );

                // CreateEmptyList sizes the list up front, 3 items with meta and 2 without, so
                // items[2] is touched only when hasMeta is true.
                vim.SheetLocation value = new vim.SheetLocation() {
                    sheet = importedSheet,
                    items = vim.ItemLocation.CreateEmptyList( hasMeta ? 3 : 2 ),
                    fts = true
                };

                // With no source path no files are referenced: both item names are set empty and
                // the blob still carries the sheet.
                if( !string.IsNullOrEmpty( sourceFilePath ) ) {
                    // Paths are stored relative to the current branch folder.
                    string relativeSourcePath = Utils.SafeMakeRelativePath( project.CurrentBranchFolderPath( null ), sourceFilePath );

                    if( tilesSheet ) {
                        // A tiles sheet stores only the file name, without the location details
                        // that UpdateItemLocation fills in for other sheets.
                        value.items[1].file_name = Path.GetFileName( relativeSourcePath );
                    } else {
                        Utils.UpdateItemLocation( value.items[1], relativeSourcePath, project.CurrentBranchFolderPath( null ), false, true );
                        // Sheet items hold bare names: SheetContent.commonPath puts them under .sheets (and its .meta, .thumbnails).
                        value.items[1].file_name = Path.GetFileName( value.items[1].file_name );

                        if( hasMeta ) {
                            // The meta file goes in slot 2, also cut to a bare name and given no
                            // cloud flags.
                            string relativeMetaPath = Utils.SafeMakeRelativePath( project.CurrentBranchFolderPath( null ), metaPath );
                            value.items[2] = Utils.LocalItemLocation( relativeMetaPath, project.CurrentBranchFolderPath( null ), null, true );
                            value.items[2].file_name = Path.GetFileName( value.items[2].file_name );
                            value.items[2].cloud_flags = 0;
                        }
                    }

                    // Cleared after both branches, so the source item carries no cloud flags
                    // whatever earlier calls set.
                    value.items[1].cloud_flags = 0;

                    // The thumbnail is put in slot 0 whenever a source path exists, tiles sheets
                    // included.
                    string relativeThumbPath = Utils.SafeMakeRelativePath( project.CurrentBranchFolderPath( null ), thumbPath );
                    value.items[0] = Utils.LocalItemLocation( relativeThumbPath, project.CurrentBranchFolderPath( null ), null, true );
                    value.items[0].file_name = Path.GetFileName( value.items[0].file_name );
                    value.items[0].cloud_flags = 0;
                } else {
                    value.items[0].file_name = string.Empty;
                    value.items[1].file_name = string.Empty;
                }

                // The serialized SheetLocation becomes bodyContentLocation, which
                // InsertSheetContents stores with bodyContent.
                bodyContentLocation = vim.SheetLocation.SerializeToBytes( value );
            }

            /// <summary>
            /// Writes the path and body rows for sSheetImport through the given connection. Both
            /// rows are built first; they are inserted only when queryDocumentContent returns an
            /// empty list of path content for the document, and otherwise a warning is logged and
            /// Conflict is returned with nothing written.
            /// </summary>
            internal ResultInfo InsertSheetContents( SQLiteConnection dbc ) {
                int documentId = GetOrCreateDocument( dbc, sSheetImport.guid );
                // GetSheet may give null for a sheet not yet in the project; BuildSheetBodyContent
                // accepts that.
                Sheet sheet = project.GetSheet( sSheetImport.guid, null );

                CreatePathContent( documentId, sheet, out db.DocumentContent content, out byte[] contentLocation );
                BuildSheetBodyContent( documentId, sheet, out db.DocumentContent bodyContent, out byte[] bodyContentLocation );

                // A null query result does not compare equal to 0, so it takes the Conflict branch
                // just as existing path content does.
                if( project.queryDocumentContent( documentId, db.DocumentContentType.path )?.Count == 0 ) {
                    // The body row is inserted before the path row; each gets a fresh GUID in the
                    // N format, 32 hex digits with no hyphens.
                    Project.Insert( dbc, bodyContent, Guid.NewGuid().ToString( "N" ), bodyContentLocation );
                    Project.Insert( dbc, content, Guid.NewGuid().ToString( "N" ), contentLocation );
                } else {
                    amazon.lib.Log.Warning( string.Format( "skip adding sheet: DocumentContent.path already exist for docId: {0}", documentId ) );
                    return new ResultInfo( Result.Conflict, null, null );
                }

                return ResultInfo.Ok;
            }
        }

        /// <summary>
        /// Collects the stored content objects of project into all_content, which the caller must
        /// set before CollectAllContent; excludeScene skips document type 3 and part types 2 and 3.
        /// </summary>
        private sealed class AllContentCollector {
            public Project project;
            public List<IContent> all_content;
            public bool excludeScene;

            /// <summary>
            /// Returns Ok on every path; items are only appended, so entries already in all_content
            /// are kept.
            /// </summary>
            internal ResultInfo CollectAllContent( SQLiteConnection dbc ) {
                // mainRevision is the main-branch revision with the current number when working on
                // another branch, and null on main; it goes only to the content type 7 query, the
                // content type 3 query of document type 3, and the content type 3 queries of
                // parts, while all other queries get null.
                db.ProjectRev mainRevision = project.currentProjectRev;
                if( mainRevision.branch_type != db.ProjectBranchType.main ) {
                    mainRevision = project.GetRevision( db.ProjectBranchType.main, mainRevision.number );
                } else {
                    mainRevision = null;
                }

                // Content types 0 through 6 are queried only when a scene definition with a
                // location exists.
                db.Responce sceneDefinition = project.queryContent( db.ContentType.v_scene_definition, (db.ProjectRev)null );
                if( sceneDefinition != null && sceneDefinition.location != null ) {
                    for( int contentType = 0; contentType < 7; contentType++ ) {
                        db.Responce response = project.queryContent( (db.ContentType)contentType, (db.ProjectRev)null );
                        // Rows without a location, and content the factory returns as null, are
                        // skipped rather than failing the collection.
                        if( response != null && response.location != null ) {
                            IContent content = project.createContent( response.content_id, (db.ContentType)contentType, response.location, response.project_revision_id, (string)null );
                            if( content != null ) {
                                all_content.Add( content );
                            }
                        }
                    }
                }

                // Content types 7 through 13 are collected whether or not a scene definition
                // exists.
                for( int contentType = 7; contentType < 14; contentType++ ) {
                    db.Responce response = project.queryContent( (db.ContentType)contentType, contentType == 7 ? mainRevision : null );
                    if( response != null && response.location != null ) {
                        IContent content = project.createContent( response.content_id, (db.ContentType)contentType, response.location, response.project_revision_id, (string)null );
                        if( content != null ) {
                            all_content.Add( content );
                        }
                    }
                }

                for( int documentType = 0; documentType < 5; documentType++ ) {
                    if( excludeScene && documentType == 3 ) {
                        continue;
                    }

                    // Only documents that have a path count; their ids become the filter for the
                    // location query below.
                    List<db.Responce> documents = project.queryDocumentsExistPath( (db.DocumentType)documentType, null );
                    if( documents == null ) {
                        continue;
                    }

                    // The set removes duplicate ids when a document appears in several path rows.
                    HashSet<int> documentIds = new HashSet<int>();
                    foreach( db.Responce document in documents ) {
                        if( !documentIds.Contains( document.id ) ) {
                            documentIds.Add( document.id );
                        }
                    }

                    // Content types 0 through 12 are tried, skipping those
                    // isContainsDocumentContent rules out for this document type.
                    for( int contentType = 0; contentType < 13; contentType++ ) {
                        if( !project.isContainsDocumentContent( (db.DocumentType)documentType, (db.DocumentContentType)contentType ) ) {
                            continue;
                        }

                        db.ProjectRev revision = documentType == 3 && contentType == 3 ? mainRevision : null;
                        List<db.Responce> responses = project.queryDocumentsExistLocation( (db.DocumentType)documentType, (db.DocumentContentType)contentType, revision );
                        foreach( db.Responce response in responses ) {
                            // A content row is kept only when its document also has a path; for
                            // example, a location row for id 12 is dropped if no path row for 12
                            // came back.
                            if( documentIds.Contains( response.id ) ) {
                                IContent content = project.createDocumentContent( response.content_id, (db.DocumentType)documentType, (db.DocumentContentType)contentType, response.sub_type, response.location, response.project_revision_id );
                                if( content != null ) {
                                    all_content.Add( content );
                                }
                            }
                        }
                    }
                }

                // Parts follow the same path-then-location pattern, keyed by part_id instead of
                // id.
                for( int partType = 0; partType < 4; partType++ ) {
                    if( excludeScene && ( partType == 2 || partType == 3 ) ) {
                        continue;
                    }

                    List<db.Responce> parts = project.queryDocumentPartsExistPath( (db.DocumentPartType)partType, null );
                    if( parts == null ) {
                        continue;
                    }

                    HashSet<int> partIds = new HashSet<int>();
                    foreach( db.Responce part in parts ) {
                        if( !partIds.Contains( part.part_id ) ) {
                            partIds.Add( part.part_id );
                        }
                    }

                    for( int contentType = 0; contentType < 13; contentType++ ) {
                        if( !project.isContainsDocumentPartContent( (db.DocumentPartType)partType, (db.DocumentContentType)contentType ) ) {
                            continue;
                        }

                        // Unlike documents, content type 3 uses mainRevision for every part type.
                        db.ProjectRev revision = contentType == 3 ? mainRevision : null;
                        List<db.Responce> responses = project.queryDocumentPartsExistLocation( (db.DocumentPartType)partType, (db.DocumentContentType)contentType, revision );
                        foreach( db.Responce response in responses ) {
                            if( partIds.Contains( response.part_id ) ) {
                                IContent content = project.createDocumentPartContent( response.content_id, (db.DocumentPartType)partType, (db.DocumentContentType)contentType, response.sub_type, response.location, response.project_revision_id );
                                if( content != null ) {
                                    all_content.Add( content );
                                }
                            }
                        }
                    }
                }

                return new ResultInfo( Result.Ok, null, null );
            }
        }

        /// <summary>
        /// Values are single bits so changes combine with |; for example, SCENE | SHEETS is 34.
        /// </summary>
        [Flags]
        public enum ChangesFlags {
            NONE = 0,
            INFO = 1,
            SCENE = 2,
            MOVIES = 4,
            SCREENSHOTS = 8,
            MARKERS = 16,
            SHEETS = 32,
            VIEWS = 64,
            PARAMS = 128,
            UNKNOWN = 256
        }

        /// <summary>
        /// FullBodyHierarchyFilter and SHEET3D reuse the values of Meta and Sheet, so converting 5
        /// or 4 back to text may give either name.
        /// </summary>
        public enum ContentSubtype {
            Preview = 0,
            Image = 1,
            Track = 2,
            Sound = 3,
            Sheet = 4,
            Meta = 5,
            /// <summary>
            /// Blob and Main continue from the previous value, so Blob is 7 and Main is 10, and no
            /// member has 8.
            /// </summary>
            NumElems = 6, Blob, Index2D = 9, Main,
            FullBodyHierarchyFilter = Meta, // RequestSheetsMetaAsync: the sheet bodies' meta (their page text)
            SHEET3D = Sheet, // the Revit plug-in's (037) name
        }

        /// <summary>
        /// Plans shares value 6 with Sheets, so a switch cannot list both as cases, and converting
        /// 6 to text may give either name.
        /// </summary>
        public enum FileType {
            Unknown = 0,
            VimTable = 1,
            Screenshot = 2,
            Marker = 3,
            Track = 4,
            Sound = 5,
            Sheets = 6,
            Views = 7,
            Plans = Sheets, // vimexp's PlansExporter
        }

        /// <summary>
        /// A content item holds several files, addressed either by ContentSubtype or by position;
        /// GetIndexBySubtype maps a subtype to the position the ByIndex members take.
        /// </summary>
        public interface IContent {
            Project project { get; }
            int content_id { get; }
            int revision_id { get; set; }
            bool isPart { get; }

            string LocalPath( ContentSubtype subtype, string branchFolder = null );
            string FullLocalPath( ContentSubtype subtype, string branchFolder = null );
            bool IsLocalExist( ContentSubtype subtype, string branchFolder = null );
            Stream GetStream( ContentSubtype subtype, string branchFolder = null );
            string CloudPath( ContentSubtype subtype );
            int GetIndexBySubtype( ContentSubtype subtype );
            int Pathes();
            string LocalPathByIndex( int indx, string branchFolder = null );
            string FullLocalPathByIndex( int indx, string branchFolder = null );
            bool IsLocalExistByIndex( int indx, string branchFolder = null );
            Stream GetStreamByIndex( int indx, string branchFolder = null );
            string CloudPathByIndex( int indx );
            vim.ItemLocation GetLocation( int indx );
            vim.ItemLocation GetLocation( ContentSubtype subtype );
            bool IsEmpty( int indx );
            bool UpdateLocation( int indx, vim.ItemLocation location );
            bool IsLocalEquals( byte[] otherLocation );
            bool IsCDELink( ContentSubtype subtype );
            bool IsCDELinkByIndex( int indx );
            CDELink GetCDELink( ContentSubtype subtype );
            CDELink GetCDELinkByIndex( int indx );
            void Delete( string branchFolder = null );
            long FilesSize { get; }
            bool RequiredForOpenProject { get; }
            bool RequiredForLoad3D { get; }
            bool IsCloudExist();
        }

        public interface IDocument {
            string UUID { get; }
            List<string> path { get; }
            IContent Body { get; }
            string author { get; }
            DateTime created { get; }
            bool removed { get; set; }

            bool Remove();
            bool SaveChanges();
            bool IsChanged();
            void SetDesc( string key, string value );
            string GetDesc( string key );
            db.ProjectRev Revision();
            List<db.ProjectRev> Revisions();
            List<db.ProjectRev> Revisions( db.DocumentContentType documentContentType );
            IDocument SelectRevision( db.ProjectRev revision );
            bool RestoreRevision( db.ProjectRev revision );
            bool RemoveViewerRevision();
            void UpdateAfterSynk();
            long FilesSize { get; }
        }

        public delegate List<string> PathGeneratorFunc( vim.SViewPoint5Import vp );
    }
}
