/*
 * Turns a DocumentContent row into a flat, serializable shape. Enum values become ints, the
 * location bytes become a string, and both identifiers come from the caller.
 */
using System;
using ralveto.db;

namespace amazon.lib.db
{
   public class DocumentContentJsonTo
   {
      public String uuid { get; set; }

      public String document_uuid { get; set; }

      public int type { get; set; }

      public int subtype { get; set; }

      public String location { get; set; }

      /// <summary>
      /// The row supplies only type and sub_type, while uuid and document_uuid come from the
      /// arguments.
      /// </summary>
      public DocumentContentJsonTo(DocumentContent row, String row_uuid, byte[] row_location, String document_uuid)
      {
         this.uuid = row_uuid;
         this.type = (int)row.type;
         this.subtype = (int)row.sub_type;
         this.document_uuid = document_uuid;
         this.location = UtilsJson.LocationToString(row_location);
      }

      /// <summary>
      /// Leaves every property null or zero.
      /// </summary>
      public DocumentContentJsonTo()
      {
      }
   }
}
