// Written from its callers (020's old-task migration and restore, 042's night schedule window and
// import scheduler): the days_of_week bits of a scheduled local import and the checks on them, and whether a CAD has its model file open.
// Bits as 042's NightTab sets them: Sunday 0x01, Monday 0x02 ... Saturday 0x40; 0x80 marks a
// schedule the user set (scheduling switched on).
using System.Linq;

namespace vim
{
    public partial class ImportLocalLocation
    {
        public const int DAY_NONE = 0;
        public const int DAY_SUN = 0x01;
        public const int DAY_MON = 0x02;
        public const int DAY_TUE = 0x04;
        public const int DAY_WED = 0x08;
        public const int DAY_THU = 0x10;
        public const int DAY_FRI = 0x20;
        public const int DAY_SAT = 0x40;
        public const int DAY_USER = 0x80;
        const int DAY_ALL = DAY_SUN | DAY_MON | DAY_TUE | DAY_WED | DAY_THU | DAY_FRI | DAY_SAT;

        /// <summary>True when the user has not set a schedule (no DAY_USER bit) or no day of the week is
        /// selected (as after <see cref="Unschedule"/>).</summary>
        public bool IsNotScheduled() => (days_of_week & DAY_USER) == 0 || (days_of_week & DAY_ALL) == 0;

        /// <summary>True when this import is scheduled and holds the same settings as <paramref name="other"/>
        /// (every field, compared in their stored form).</summary>
        public bool IsScheduledWithSameSettings(ImportLocalLocation other)
            => other != null && !IsNotScheduled() && SerializeToBytes(this).SequenceEqual(SerializeToBytes(other));

        /// <summary>The model file this import reads for the host app <paramref name="hostAppId"/>: the
        /// stored cad file path (for hosts that take several files, the ';'-joined list as stored).</summary>
        public string GetFilePath(HostApp.Id hostAppId) => cad_file_path;

        /// <summary>True when the document the CAD has active (<paramref name="documentActive"/>) is this import's model file
        /// (any of them when several are stored), compared as full paths without regard to case.</summary>
        public bool CompareDocumentActiveWithFilePath(string documentActive, HostApp.Id hostAppId)
            => !string.IsNullOrEmpty(documentActive) && (GetFilePath(hostAppId) ?? "").Split(System.IO.Path.PathSeparator)
                .Any(path => path.Length > 0 && string.Equals(System.IO.Path.GetFullPath(path), System.IO.Path.GetFullPath(documentActive), System.StringComparison.OrdinalIgnoreCase));
        /// <summary>True when the day's bit is set (042's import scheduler looks for the next day to run on).</summary>
        public bool IsDayIncluded(System.DayOfWeek day) => (days_of_week & (DAY_SUN << (int)day)) != 0;
    }
}
