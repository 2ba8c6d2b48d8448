#if !UNITY_SERVER
using System.Buffers;
using System.Linq;
using aux;
using fts;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Assertions;
using linq = System.Linq.Enumerable;

/// <summary>
/// Options for exporting sheets to pdf
/// </summary>
public class ExportToPdfOptions
{
   
   public enum IssuesIncluded
   {
      NONE,
      CURRENT,
      BY_PRESET,
      ALL //<! every issue of the sheet (an unfiltered core)
   }

   public enum IssuesFormat
   {
      MARKUPS, //<! attach issues as markups
      PINS     //<! attach issues as overlays id PDF
   }
      
   public enum PDFFormat
   {
      MULTIPLE_PDFS,
      MULTIPLE_PAGE,
      A0 = MULTIPLE_PAGE //<! one sheet to one file, as the single-sheet export always writes it
   }

   public IssuesIncluded issuesIncluded;

   public IssuesFormat issuesFormat;
   public PDFFormat pdfFormat;
      

   public bool includeSheetRevision;
   public issue.PresetCore issuesPresetCore;

   public const int MIN_PIN_SIZE = 5;
   public const int DEFAULT_PIN_SIZE = 20;
   public const int MAX_PIN_SIZE = 72;
   public int issuePinSize = DEFAULT_PIN_SIZE; //<* Overlay size in pt
}

#endif   
