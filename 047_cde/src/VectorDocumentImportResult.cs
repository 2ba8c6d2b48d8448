/*
 * Result of an import: a success flag plus, per document, a page count, a type and page preview
 * descriptors. Each page descriptor builds its cache file names from a hash of the document path,
 * so the same path always maps to the same files. The metadata path is fixed at construction,
 * while the thumbnail and preview paths are set by GeneratePaths for a given rotation.
 */
using s = System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using aux;
using amazon.lib;
using vim;
using Vector2 = UnityEngine.Vector2;

public sealed class VectorDocumentImportResult
{
    public sealed class PagePreviewDesc
    {
        /// <summary>
        /// Null until GeneratePaths has been called.
        /// </summary>
        public string thumbPath { get; private set; }
        public string previewOCRpath { get; private set; }
        public string pageLabel { get; }
        public string metaPath { get; }
        public Vector2 extents { get; }

        private readonly ulong _tempFileName;

        public PagePreviewDesc(string docPath, int pageIdx, Vector2 extents, string pageLabel)
        {
            this.extents = extents;
            this.pageLabel = pageLabel;
            _tempFileName = vim.Hash.Long(docPath, 0);
            metaPath = Path.Combine(Singleton<AppEntryPointBase>.Instance.CachePath, $"{_tempFileName}_{pageIdx}M.tmp");
        }

        public void GeneratePaths(int pageIdx, int rotation)
        {
            // For example, hash H, page 2 and rotation 90 give H_2_90.tmp for the thumbnail and
            // H_2_90S.tmp for the preview, so each rotation gets its own files.
            string nameString = $"{_tempFileName}_{pageIdx}_{rotation}";
            thumbPath = Path.Combine(Singleton<AppEntryPointBase>.Instance.CachePath, $"{nameString}.tmp");
            previewOCRpath = Path.Combine(Singleton<AppEntryPointBase>.Instance.CachePath, $"{nameString}S.tmp");
        }
    }

    public sealed class DocumentDesc
    {
        public int pagesCount;
        public readonly List<PagePreviewDesc> previewDescs = new List<PagePreviewDesc>();
        public VectorDocumentProcessor.DocumentType documentType;
    }

    public List<DocumentDesc> docsDesc;
    public bool success;
}
