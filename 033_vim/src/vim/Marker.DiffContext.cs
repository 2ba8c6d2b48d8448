// Written for the build: the field-by-field merge helpers Marker.diff (Marker.Diff.cs) calls for
// every field. CompareTimes / CompareTimesOnly set the context's gt / lt / eq from the local and
// server times of one field; Differs accepts a changed value only when the times are equal (a
// newer server time keeps the server's value); ResetChanges drops a rolled-back field from the
// marker's pending upload fields.
using System;

namespace vim
{
    public partial class Marker
    {
        public struct DiffContext
        {
            public MarkerAPI.Cache cache;
            public ralveto.ProjectReference projectReference;
            public SMarkerOperation.Src src;
            public Marker marker;
            /// <summary>Now, with the local clock offset applied.</summary>
            public DateTime t_cur;
            /// <summary>Local time newer than the server's.</summary>
            public bool gt;
            /// <summary>Local time older than the server's.</summary>
            public bool lt;
            public bool eq;
        }

        static void CompareTimes(DateTime local, DateTime server, ref DiffContext context)
        {
            context.gt = local > server;
            context.lt = local < server;
            context.eq = local == server;
        }

        static void CompareTimesOnly(DateTime local, DateTime server, ref DiffContext context) => CompareTimes(local, server, ref context);

        static bool Differs(bool equal, ref DiffContext context) => !equal && context.eq;

        static void ResetChanges(Field field, ref DiffContext context)
        {
            if (context.marker != null)
                context.marker.UploadingFields &= ~field;
        }

        /// <summary>
        /// ResetChanges for fields the server's values replaced because the local ones could not
        /// be kept (reason); the marker as it was before is logged with the reason.
        /// </summary>
        static void ResetChanges(Field fields, SMarker valueBefore, amazon.lib.ResultInfo reason, ref DiffContext context)
        {
            ResetChanges(fields, ref context);
            amazon.lib.Log.Write($"Marker {valueBefore?.GUID}: local {fields} reset to the server's: {reason}");
        }
    }
}
