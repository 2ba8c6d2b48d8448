// Written for the build: what the import code of MarkerAPI reaches on Marker: the setters
// bcf_applyChangesAsync awaits to carry a re-imported BCF topic onto an issue that already exists
// (each goes through the tracked property, so the change time is stamped the same way a user edit
// stamps it), and the type GUID that marks an issue from before custom workflows.
using System;
using System.Threading.Tasks;

namespace vim
{
    public partial class Marker
    {
        /// <summary>The custom type GUID of an issue written before custom workflows existed; such an
        /// issue is read as a legacy one (MarkerAPI_Cache's custom mapping uses the same empty GUID).</summary>
        public static readonly Guid CUSTOMTYPEGUID_CONSIDERASLEGACY = Guid.Empty;

        internal Task SetTitleAsync(string title) { Title = title; return Task.CompletedTask; }

        internal Task SetReporterAsync(string reporter) { Reporter = reporter; return Task.CompletedTask; }

        /// <summary>BCF dates are local or zoned; issues keep UTC (as bcf_create does).</summary>
        internal Task SetCreatedAsync(DateTime created) { Created = created.ToUniversalTime(); return Task.CompletedTask; }

        internal Task SetAssignedAsync(string assigned) { Assigned = assigned; return Task.CompletedTask; }

        /// <summary>The modifying author of a topic becomes the reporter (as in bcf_create); an empty
        /// one leaves the reporter as it is.</summary>
        internal Task SetModifiedAuthor(string author)
        {
            if (!string.IsNullOrEmpty(author))
                Reporter = author;
            return Task.CompletedTask;
        }
    }
}
