/*
 * Static helpers that work out which related files go with a check-in or check-out. For check-in,
 * the code walks related project files depth-first and collects those missing on the server or
 * changed locally while checked out by the current user. For check-out, it asks the document
 * server for associations of one document version and keeps one association per related item guid.
 * That association list then feeds CollectRelatedFilesNeedDownload, or ExtractRelatedVersions and
 * CollectRelatedRevisionsNeedDownload, to choose downloads. SetProjectFileAssociations writes
 * associations back and adds links for external referenced files that map to a server path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections.Specialized;

using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.Client;
using Autodesk.ProcessPower.PnPClient;
using Autodesk.ProcessPower.PnPProject;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Search;
using ENOVIA = Autodesk.ProcessPower.MatrixDocServer;

namespace Autodesk.ProcessPower.ProjectManager
{
    public class DocumentManagementUtils
    {
        #region document relational files fresh management

        /// <summary>
        /// Returns the related files that need checking in, never including pitem itself. The
        /// result comes from the dictionary filled by the private overload, keeping only entries
        /// that were set to a file.
        /// </summary>
        public static List<PnPProjectFile> CollectFilesForCheckIn(PnPProjectFile pitem)
        {
            Dictionary<int, PnPProjectFile> dwgset = new Dictionary<int, PnPProjectFile>();
            // Seeding the start id with null marks it visited, so a cycle leading back to it ends
            // there, and the null value keeps it out of the result.
            dwgset[pitem.Id] = null;

            CollectFilesForCheckIn(pitem, dwgset);
            List<PnPProjectFile> lstDwg = new List<PnPProjectFile>();
            foreach (PnPProjectFile f in dwgset.Values)
            {
                if (f != null)
                {
                    lstDwg.Add(f);
                }
            }

            return lstDwg;
        }

        /// <summary>
        /// Depth-first walk keyed by project file id. Each id is stored before it is tested, so
        /// every file is examined at most once even with cycles. Recursion continues only through
        /// files that qualify. If A relates to B and B relates to C, and B is already on the server
        /// and unchanged, B stays null and C is not reached through B.
        /// </summary>
        private static void CollectFilesForCheckIn(PnPProjectFile pitem, Dictionary<int, PnPProjectFile> dwgset)
        {
            Project prj = pitem.OwnerProject;
            DocumentServer docService = prj.OwnerPlantProject.DocumentService;
            foreach (System.Tuple<PnPProjectFile, string, bool, bool> tuple in prj.SelectRelatedProjectFiles(pitem))
            {
                PnPProjectFile prjObj = tuple.Item1;
                if (!dwgset.ContainsKey(prjObj.Id))
                {
                    dwgset[prjObj.Id] = null;

                    // A file qualifies when the server has no DocFile for it, or when its local
                    // copy differs from the server and the current user holds the check-out.
                    // Otherwise its entry stays null and it is skipped.
                    if ((docService.GetDocFile(prjObj) == null) || (!docService.IsLocalFileTheSame(prjObj) && docService.CheckedOutByMe(prjObj)))
                    {
                        dwgset[prjObj.Id] = prjObj;
                        CollectFilesForCheckIn(prjObj, dwgset);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the latest server version of pitem, then collects its associations.
        /// </summary>
        public static List<ProjectFileAssociation> CollectFileAssociations(PnPProjectFile pitem, bool bRecursive)
        {
            return CollectFilesForCheckOut(pitem, bRecursive);
        }

        /// <summary>
        /// Starts from a known DocFile and guid instead of a project file. An empty list comes back
        /// when dfile or plantproj is null or guid is empty, and pname is passed through unchecked.
        /// </summary>
        public static List<ProjectFileAssociation> CollectFileAssociations(DocFile dfile, PlantProject plantproj, string pname, string guid, bool recursive)
        {
            List<ProjectFileAssociation> lstAssoc = new List<ProjectFileAssociation>();
            Dictionary<string, ProjectFileAssociation> htAssocs = new Dictionary<string, ProjectFileAssociation>(StringComparer.OrdinalIgnoreCase);
            if (dfile == null || plantproj == null || String.IsNullOrEmpty(guid))
            {
                return lstAssoc;
            }

            // The starting guid is seeded as null so an association pointing back to it is not
            // returned.
            htAssocs[guid] = null;

            CollectFilesForCheckOut(plantproj, pname, guid, dfile, htAssocs, recursive);
            foreach (ProjectFileAssociation assoc in htAssocs.Values)
            {
                if (assoc != null)
                {
                    lstAssoc.Add(assoc);
                }
            }

            return lstAssoc;
        }

        public static List<ProjectFileAssociation> CollectFilesForCheckOut(PnPProjectFile pitem)
        {
            return CollectFilesForCheckOut(pitem, (DocVersion)null, true);
        }

        public static List<ProjectFileAssociation> CollectFilesForCheckOut(PnPProjectFile pitem, bool recursive)
        {
            return CollectFilesForCheckOut(pitem, (DocVersion)null, recursive);
        }

        public static List<ProjectFileAssociation> CollectFilesForCheckOut(PnPProjectFile pitem, DocVersion ver)
        {
            return CollectFilesForCheckOut(pitem, ver, true);
        }

        /// <summary>
        /// Uses the latest server version when ver is null. An empty list is returned if there is
        /// no version or no DocFile for it, so callers cannot tell "no associations" from "not on
        /// server".
        /// </summary>
        public static List<ProjectFileAssociation> CollectFilesForCheckOut(PnPProjectFile pitem, DocVersion ver, bool recursive)
        {
            List<ProjectFileAssociation> lstAssoc = new List<ProjectFileAssociation>();
            Dictionary<string, ProjectFileAssociation> htAssocs = new Dictionary<string, ProjectFileAssociation>(StringComparer.OrdinalIgnoreCase);
            Project prj = pitem.OwnerProject;
            PlantProject plantproj = prj.OwnerPlantProject;
            DocumentServer docService = plantproj.DocumentService;
            string pname;

            if (ver == null)
            {
                ver = docService.GetLatestDocumentVersion(pitem);
                if (ver == null)
                {
                    return lstAssoc;
                }
            }

            DocFile dfile = docService.GetDocFile(pitem, ver);
            if (dfile == null)
            {
                return lstAssoc;
            }

            // The part name and guid identify pitem's end of each association on the server.
            pname = plantproj.ProjectPartName(prj);

            htAssocs[pitem.Guid] = null;

            CollectFilesForCheckOut(plantproj, pname, pitem.Guid, dfile, htAssocs, recursive);
            foreach (ProjectFileAssociation assoc in htAssocs.Values)
            {
                if (assoc != null)
                {
                    lstAssoc.Add(assoc);
                }
            }

            return lstAssoc;
        }

        /// <summary>
        /// Looks only one level deep: the flag named recursive never causes recursion here. It only
        /// makes OPC-type associations be skipped, compared case-insensitively. For each
        /// association, the end that is not guid counts as the related one. The first association
        /// seen for a related guid is kept and later ones are ignored.
        /// </summary>
        private static void CollectFilesForCheckOut(PlantProject prj, string pname, string guid, DocFile docfile, Dictionary<string, ProjectFileAssociation> fileset, bool recursive)
        {
            DocumentServer docMgr = prj.DocumentService;

            foreach (ProjectFileAssociation assoc in docMgr.GetAssociations(docfile, pname, guid, docfile.Version))
            {
                if (recursive && string.Compare(assoc.AssocType, "OPC", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    continue;
                }
                //We only need realted assocs --> means assoc related to the given pitem
                string relatedGuid = string.Empty;
                string relatedPartName = string.Empty; // useless
                DocFile relatedDoc = null;// useless

                // If guid matches side 1, side 2 is the related end. Any other case, including
                // guid matching neither side, takes side 1.
                if (string.Compare(guid, assoc.ItemGuid1, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    relatedGuid = assoc.ItemGuid2;
                    relatedPartName = assoc.ProjectPartName2;
                    relatedDoc = assoc.Doc2;
                }
                else
                {
                    relatedGuid = assoc.ItemGuid1;
                    relatedPartName = assoc.ProjectPartName1;
                    relatedDoc = assoc.Doc1;
                }

                // An empty related guid is never stored. A guid already present, including the
                // seeded start guid, keeps its earlier value.
                if (!fileset.ContainsKey(relatedGuid) && !string.IsNullOrEmpty(relatedGuid))
                {
                    fileset[relatedGuid] = null;
                    fileset[relatedGuid] = assoc;
                }
            }
        }
        #endregion

        #region for both check-in and check-out

        /// <summary>
        /// Does nothing unless pf has an owner project, a document service exists and pf is under
        /// document control. The caller's assoc list is modified, because external-reference links
        /// are appended to it before it is sent. SetAssociations is called when the list has
        /// entries or when bDeleteOld is true, so an empty array is sent only when bDeleteOld asks
        /// for it.
        /// </summary>
        public static void SetProjectFileAssociations(PnPProjectFile pf, List<ProjectFileAssociation> assoc, string comments, bool bDeleteOld)
        {
            Project prj = pf.OwnerProject;
            if (prj == null)
            {
                return;
            }

            DocumentServer docMgr = prj.OwnerPlantProject.DocumentService;
            if (docMgr == null)
            {
                return;
            }

            if (docMgr.IsUnderDocumentControl(pf))
            {
                // External references are resolved only when the server reports a root folder
                // name, since GetDocFilePathForLocalPath puts that name in front of every path it
                // builds.
                if (!string.IsNullOrEmpty(docMgr.RootFolderName))
                {
                    foreach (System.Tuple<string, string> pair in prj.SelectExternalReferencedFiles(pf))
                    {
                        string fileName = pair.Item1;
                        string docPath = GetDocFilePathForLocalPath(prj, fileName);
                        if (!string.IsNullOrEmpty(docPath))
                        {
                            DocFile doc = docMgr.GetDocFileByServerPath(docPath);
                            if (doc != null)
                            {
                                // pf goes on side 1, and side 2 carries only the server DocFile
                                // with no project item, so ItemGuid2 stays empty. The type comes
                                // from the second tuple value.
                                ProjectFileAssociation assoc2 = new ProjectFileAssociation(pf, null, null, null, doc, null, pair.Item2);
                                assoc.Add(assoc2);
                            }
                        }
                    }
                }

                if (assoc.Count > 0 || bDeleteOld)
                {
                    docMgr.SetAssociations(pf, assoc.ToArray(), comments);
                }
            }
        }

        /// <summary>
        /// Maps a local file under the project folder to a server path. Any exception along the way
        /// leads to null, which the caller treats as unmapped.
        /// </summary>
        private static string GetDocFilePathForLocalPath(Project prj, string filePath)
        {
            try
            {
                DocumentServer docMgr = prj.OwnerPlantProject.DocumentService;
                string srvrRootFolder = docMgr.RootFolderName;

                //get path from proj
                Uri pLeftUri = new Uri(prj.OwnerPlantProject.ProjectFolderPath + Path.DirectorySeparatorChar);
                // The trailing separator added to the project folder makes MakeRelativeUri treat
                // it as a directory. With project C:\Proj and file C:\Proj\Dwg\a.dwg, relPath is
                // "Dwg/a.dwg" after unescaping.
                Uri pRightUri = new Uri(filePath);
                string relPath = Uri.UnescapeDataString(pLeftUri.MakeRelativeUri(pRightUri).OriginalString);

                string projFolderPath = docMgr.GetProjectFolder().Path;
                string fullPath = string.Format("{0}/{1}", projFolderPath, relPath); // 1st section returns two slashes
                fullPath = fullPath.Substring(2); // so remove the duplicate here
                fullPath = fullPath.Replace("/", "\\");

                //construct full path
                string projRoot = Path.GetDirectoryName(Path.GetTempPath());
                // GetTempPath ends in a separator, so GetDirectoryName yields the temp folder
                // itself. The server-relative path is combined onto that folder only to give
                // GetFullPath a real rooted path to normalize.
                fullPath = Path.Combine(projRoot, fullPath);
                fullPath = Path.GetFullPath(fullPath); // to validate the path combination
                // Cutting off the temp-folder prefix leaves a leading backslash. After slashes are
                // flipped, that becomes the "/" between the root folder name and the rest.
                fullPath = fullPath.Substring(projRoot.Length);
                fullPath = string.Format("{0}{1}", srvrRootFolder, fullPath.Replace("\\", "/"));

                return fullPath;
            }
            catch { }
            return null;
        }
        #endregion

        #region for check-out
        /// <summary>
        /// Builds the list of related files to download for a check-out of pitem. For each
        /// association, the far end is side 2 when side 1 is pitem or a guid already in guids, and
        /// side 1 otherwise. Files are skipped if checked out by the user, if they exist locally
        /// when bExcludeExistsLocal is set, or if they are already current. Every association's
        /// document must be non-null because its Version is read. The project part named on the
        /// chosen side must exist in ProjectParts.
        /// </summary>
        public static List<RelatedCheckOutFile> CollectRelatedFilesNeedDownload(PnPProjectFile pitem, List<ProjectFileAssociation> associatedFiles, StringCollection guids, bool bUseHead, bool bExcludeExistsLocal)
        {
            // if use head, only head not the assocation allowed
            // if bExcludeExistsLocal = true, the existing local file will not be returned so it will no be re-downloaded
            List<RelatedCheckOutFile> relatedFiles = new List<RelatedCheckOutFile>();

            Project prj = pitem.OwnerProject;
            if (prj == null)
            {
                return relatedFiles;
            }
            PlantProject plantproj = prj.OwnerPlantProject;
            if (plantproj == null)
            {
                return relatedFiles;
            }

            DocumentServer docMgr = plantproj.DocumentService;
            if (docMgr == null)
            {
                return relatedFiles;
            }

            foreach (ProjectFileAssociation assoc in associatedFiles)
            {
                string relatedGuid;
                string relatedPartName;
                DocFile relatedDoc = null;

                // Because guids grows as files are added, an association whose side 1 is a file
                // chosen earlier in this loop now treats side 2 as the related end.
                if ((string.Compare(assoc.ItemGuid1, pitem.Guid, StringComparison.OrdinalIgnoreCase) == 0)
                    || (guids.Contains(assoc.ItemGuid1)))
                {
                    relatedGuid = assoc.ItemGuid2;
                    relatedPartName = assoc.ProjectPartName2;
                    relatedDoc = assoc.Doc2;
                }
                else
                {
                    relatedGuid = assoc.ItemGuid1;
                    relatedPartName = assoc.ProjectPartName1;
                    relatedDoc = assoc.Doc1;
                }

                DocVersion ver = relatedDoc.Version;
                PnPProjectFile relatedPItem = (plantproj.ProjectParts[relatedPartName].GetProjectItem(relatedGuid)) as PnPProjectFile;

                RelatedCheckOutFile relatedFile = null;
                if (relatedPItem != null)
                {
                    if (docMgr.CheckedOutByMe(relatedPItem))
                    {
                        continue;
                    }

                    // The resolved local path serves both the existence test and the returned
                    // entry.
                    string relatedFilePath = prj.GetLocalResolvedFilePath(relatedPItem);

                    if (bExcludeExistsLocal && FileExistsChecker.FileExists(relatedFilePath, 3000))
                    {
                        continue;
                    }

                    // In head mode, the association's document and version are replaced with the
                    // server's current DocFile for the item. The file is skipped when the user
                    // already has the head revision.
                    if (bUseHead)
                    {
                        relatedDoc = docMgr.GetDocFile(relatedPItem);
                        ver = relatedDoc.Version;

                        // check head
                        if (docMgr.HaveHeadRevision(relatedPItem))
                        {
                            continue;
                        }
                    }
                    else if (docMgr.IsLocalFileTheSame(relatedDoc, relatedFilePath))
                    {
                        continue;
                    }

                    relatedFile = new RelatedCheckOutFile(relatedFilePath, relatedDoc, ver, relatedPItem, assoc.AssocType, false);
                }
                else
                {
                    // An item the project does not know is still returned, named by the server
                    // document, with no project item and the last flag set to true.
                    relatedFile = new RelatedCheckOutFile(relatedDoc.Name, relatedDoc, ver, null, assoc.AssocType, true);
                }

                // Only guids of files actually added are recorded, so skipped files do not change
                // side selection for later associations.
                guids.Add(relatedGuid);

                relatedFiles.Add(relatedFile);
            }

            return relatedFiles;
        }
        #endregion

        #region for check-out-with-revision
        /// <summary>
        /// Appends to pfiles and docVersions in step, so matching indexes belong together. Each
        /// related version counts when its project item is unknown (a null entry is added) or when
        /// its local file is not that version. The return value is the number of pairs appended by
        /// this call.
        /// </summary>
        public static int CollectRelatedRevisionsNeedDownload(PnPProjectFile pitem, List<ProjectFileAssociation> associatedFiles, List<PnPProjectFile> pfiles, List<DocVersion> docVersions)
        {
            int nCount = 0;

            var assocs = ExtractRelatedVersions(pitem, associatedFiles);
            if (assocs.Count == 0)
            {
                return nCount;
            }

            DocumentServer docMgr = pitem.OwnerProject.OwnerPlantProject.DocumentService;
            foreach (var tuple in assocs)
            {
                PnPProjectFile pfile = tuple.Item1;
                DocVersion ver = tuple.Item2;

                if ((pfile == null) || !docMgr.IsLocalFileTheSameVersion(ver, pfile.ResolvedFilePath))
                {
                    nCount++;

                    pfiles.Add(pfile);
                    docVersions.Add(ver);
                }
            }

            return nCount;
        }

        /// <summary>
        /// Returns one pair per association, with no de-duplication, in list order. Side 2 is the
        /// related end only when side 1 equals pitem's guid. The version comes from the
        /// association's document, and the project file is null when the guid is not found in the
        /// named part. An empty list is returned for a null list or a missing project, plant
        /// project or document service.
        /// </summary>
        public static List<System.Tuple<PnPProjectFile, DocVersion>> ExtractRelatedVersions(PnPProjectFile pitem, List<ProjectFileAssociation> associatedFiles)
        {
            List<System.Tuple<PnPProjectFile, DocVersion>> assocFilesForRevision = new List<System.Tuple<PnPProjectFile, DocVersion>>();
            if (associatedFiles == null)
            {
                return assocFilesForRevision;
            }

            Project prj = pitem.OwnerProject;
            if (prj == null)
            {
                return assocFilesForRevision;
            }
            PlantProject plantproj = prj.OwnerPlantProject;
            if (plantproj == null)
            {
                return assocFilesForRevision;
            }

            DocumentServer docMgr = plantproj.DocumentService;
            if (docMgr == null)
            {
                return assocFilesForRevision;
            }

            foreach (ProjectFileAssociation assoc in associatedFiles)
            {
                string relatedGuid;
                string relatedPartName;
                DocFile relatedDoc;

                if (string.Compare(assoc.ItemGuid1, pitem.Guid, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    relatedGuid = assoc.ItemGuid2;
                    relatedPartName = assoc.ProjectPartName2;
                    relatedDoc = assoc.Doc2;
                }
                else
                {
                    relatedGuid = assoc.ItemGuid1;
                    relatedPartName = assoc.ProjectPartName1;
                    relatedDoc = assoc.Doc1;
                }

                DocVersion ver = relatedDoc.Version;
                PnPProjectFile linkedPItem = (plantproj.ProjectParts[relatedPartName].GetProjectItem(relatedGuid)) as PnPProjectFile;

                assocFilesForRevision.Add(new System.Tuple<PnPProjectFile, DocVersion>(linkedPItem, ver));
            }

            return assocFilesForRevision;
        }
        #endregion
    }
}
