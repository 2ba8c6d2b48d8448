/*
 * Base for exporters that collect viewpoints and sheets and set up the folders they are written
 * to. The constructor builds the sheets folder from the project's current branch folder and the
 * plans path, puts .thumbnails and .meta folders inside it, and creates all three. Viewpoints,
 * version-5 viewpoints and sheets build up through the Add overloads in lists created on first
 * use. Derived classes supply the sheet category name and the file extension used when sheet files
 * are named.
 */
using System;
using System.IO;
using vimexp;
using vim;
using ralveto;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;

namespace ralveto {
    public abstract class PlansExporter : IPlansExporter {
        public abstract string SheetCategoryName { get; }
        public abstract string SheetExt { get; protected set; }

        protected PlansExporter(vimexp.Project prj) {
            this.project = prj;
            // Must be set before the two subfolder paths below, which are built from it.
            ImageOptionsFilePath = Path.Combine(prj.CurrentBranchFolderPath(null), Project.MakePath(Project.FileType.Plans));

            ThumbnailsBranchFolder = Path.Combine(ImageOptionsFilePath, ".thumbnails");
            SheetMetaBranchFolder = Path.Combine(ImageOptionsFilePath, ".meta");

            CreateSheetsFolders();
        }

        public string SheetsBranchFolder => ImageOptionsFilePath;
        public string ThumbnailsBranchFolder { get; }
        public string SheetMetaBranchFolder { get; }

        protected vim.SViewPoints viewpoints = new vim.SViewPoints();
        protected readonly vim.SViewPoints5Import viewpoints5 = new vim.SViewPoints5Import();
        protected vim.SSheetsImport sheets = new vim.SSheetsImport();

        void CreateSheetsFolders() {
            if(!Directory.Exists(ImageOptionsFilePath)) {
                Directory.CreateDirectory(ImageOptionsFilePath);
            }
            if(!Directory.Exists(ThumbnailsBranchFolder)) {
                Directory.CreateDirectory(ThumbnailsBranchFolder);
            }
            if(!Directory.Exists(SheetMetaBranchFolder)) {
                Directory.CreateDirectory(SheetMetaBranchFolder);
            }
        }

        /// <summary>
        /// Deletes the sheets folder and everything in it, or a plain file at that path, then
        /// recreates the empty folder set; earlier thumbnails and metadata are lost.
        /// </summary>
        public void PrepareSheetsFolders() {
            if(Directory.Exists(ImageOptionsFilePath)) {
                Directory.Delete(ImageOptionsFilePath, recursive: true);
            }
            if(File.Exists(ImageOptionsFilePath)) {
                File.Delete(ImageOptionsFilePath);
            }
            CreateSheetsFolders();
        }

        public string GetThumbPath(string sNameOrPath) {
            // Only the file name is kept, so "a/b/plan.pdf" becomes <sheets>/.thumbnails/plan.png.
            var thumbName = Path.ChangeExtension(Path.GetFileName(sNameOrPath), ".png");
            var thumbPath = Path.Combine(".thumbnails", thumbName); //thumb always relative
            return Path.Combine(ImageOptionsFilePath, thumbPath);
        }

        public string MakeSheetFilePath(SSheet sheet) {
            // Each name is a fresh 32-hex-digit GUID plus SheetExt, so each call yields a new
            // name; the sheet, when given, stores it as TempFilePath.
            string guid = System.Guid.NewGuid().ToString("n");
            var path = Path.Combine(ImageOptionsFilePath, guid + SheetExt);
            if(sheet != null)
                sheet.TempFilePath = path;
            return path;
        }

        /// <summary>
        /// Null viewpoints are ignored, and the list is created on the first add; the other two
        /// overloads work the same way.
        /// </summary>
        public void Add(vim.SViewPoint svp) {
            if(svp == null)
                return;

            var vps = Viewpoints;
            if(vps.viewpoints == null)
                vps.viewpoints = new List<vim.SViewPoint>();

            Viewpoints.viewpoints.Add(svp);
        }

        public void Add(vim.SViewPoint5Import svp) {
            if(svp == null)
                return;

            var vps = Viewpoints5;
            if(vps.viewpoints == null)
                vps.viewpoints = new List<vim.SViewPoint5Import>();

            Viewpoints5.viewpoints.Add(svp);
        }

        public void Add(SSheetImport sheet) {
            if(sheet == null)
                return;

            var ss = Sheets;
            if(ss.Items == null)
                ss.Items = new List<SSheetImport>();

            Sheets.Items.Add(sheet);
        }

        /// <summary>
        /// Only the version-5 list is searched, using a case-sensitive ordinal comparison; returns
        /// false when that list is absent.
        /// </summary>
        public bool HasViewpointWithSameName(string viewName) {
            return viewpoints5?.viewpoints?.Any(v => v.name.Equals(viewName)) ?? false;
        }


        /// <summary>
        /// Counts only version-5 viewpoints; 0 before any are added.
        /// </summary>
        public int ViewpointsCount => viewpoints5?.viewpoints?.Count ?? 0;

        public vim.SViewPoints Viewpoints => viewpoints;
        public vim.SViewPoints5Import Viewpoints5 => viewpoints5;

        public vim.SSheetsImport Sheets => sheets;

        public string ImageOptionsFilePath { get; }
        public bool IsSheetBindingOnly { get; protected set; }
        public vimexp.Project project { get; private set; } = null;
    }

}
