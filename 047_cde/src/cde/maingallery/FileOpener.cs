/*
 * Opens a gallery item either as a sheet, in the embedded viewer alongside its sibling items, or
 * through the platform loading popup. A sheet document with no project revision goes straight to
 * the platform sheet opener unless a document view was requested. Otherwise, if the target's name
 * is an embedded type, every model that yields a viewer caller is collected, and the target's
 * position in that list is remembered. Only the target gets the requested revision's file and
 * project revision. If the target got a caller, the viewer opens at it; a non-folder target
 * without one goes to the loading popup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ralveto.db;

namespace cde.maingallery {
    public static class FileOpener {
        /// <summary>
        /// Pairs the model to open with the revision to show. An empty revision means the item's
        /// current state.
        /// </summary>
        public struct TargetData {
            public readonly NN<IMainGalleryItemModel> modelNN;
            public readonly embedded_viewer.RevisionItemStruct revision;

            public TargetData(NN<IMainGalleryItemModel> targetModelNN,  embedded_viewer.RevisionItemStruct targetData) {
                this.modelNN = targetModelNN;
                this.revision = targetData;
            }
        }

        public static void TryOpen(IEnumerable<IMainGalleryItemModel> models, TargetData target, bool openAsDoc) {
            var viewerCallers = new List<embedded_viewer.IViewerCaller>();

            int? targetInd = null;

            var targetModel = target.modelNN.nn;
            // Both a sheet document and the absence of a project revision are needed here. A
            // history revision of a sheet still goes through the embedded viewer below.
            if(!openAsDoc && targetModel.sheetDoc != null && target.revision.projRev == null) {
                aux.SingletonShared<IPlatformSpecific>.Instance.OpenSheet(targetModel.sheetDoc.UUID);
                return;
            }

            // Null for folders and for names the helper does not treat as embedded. In that case
            // no callers are built, and control falls to the popup or folder branch.
            var isSupported = IsEmbeddedFileOpenSupported(targetModel);
            if(isSupported != null) {
                foreach(var i in models) {
                    var isTargetFile = i == targetModel;
                    
                    embedded_viewer.IViewerCaller viewerCaller = null;
                    // Only the target is opened at the requested revision; every other model is
                    // opened at its current state.
                    var cdeFileNN = isTargetFile ? target.revision.cdeFile : null;
                    var projectRevF = isTargetFile ? target.revision.projRev : null;
                    var sheetDocNN = GeneralHelper.CreateNN(i.sheetDoc);
                    SheetViewType type = projectRevF == null ? SheetViewType.ForMainGallery : SheetViewType.ForMainGalleryHistory;
                    if(sheetDocNN != null) {
                        viewerCaller = CdeHelper.GetSheetViewerCaller(sheetDocNN.Value, new embedded_viewer.RevisionItemStruct(projRev: projectRevF, cdefile: cdeFileNN), type).nn;
                    } else {
                        var supported = IsEmbeddedFileOpenSupported(i);
                        // The target uses the revision's file when one is given; otherwise the
                        // file is built from the model.
                        var cdeFile = cdeFileNN ?? i.CreateCdeFile();
                        viewerCaller = CdeHelper.TryGetCdeViewerCaller(supported, cdeFile, type);
                    }
                    if (viewerCaller != null) {
                        viewerCallers.Add(viewerCaller);
                        if (isTargetFile) {
                            // The index counts callers, not models, because models without a
                            // caller are skipped. For example, with models A, B and C, where B
                            // yields no caller and C is the target, the index is 1.
                            targetInd = viewerCallers.Count - 1;
                        }
                    }
                }
            }

            if(targetInd != null && targetInd >= 0 && viewerCallers.Count >= 0) {
                var container = new embedded_viewer.StaticViewerItemsContainer (viewerCallers, targetInd.Value, false);
                aux.SingletonShared<IPlatformSpecific>.Instance.ShowEmbeddedViewer(container, null);
            } else if(!targetModel.IsFolder) {
                // Reached when the target is not embedded-supported or produced no caller. The
                // same revision-or-model file rule as above applies.
                var cdeFile = target.revision.cdeFile ?? targetModel.CreateCdeFile();
                aux.SingletonShared<IPlatformSpecific>.Instance.CDE_LoadingPopup_Load(cdeFile);
            }
            else {
                Debug.LogError("Exception: unexpected - folder");
            }
        }
        /// <summary>
        /// Folders never count as embedded, whatever their name.
        /// </summary>
        static embedded_viewer.EmbeddedShowType? IsEmbeddedFileOpenSupported(IMainGalleryItemModel item) {
            return item.IsFolder ? null : CdeHelper.IsEmbeddedType(item.Name);
        }
    }
}
