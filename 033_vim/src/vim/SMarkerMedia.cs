// Written for the build: vim.SMarker.SMarkerMedia, the kinds of a snapshot's sub-markups
// (Snapshot.sub_markups_type): the CAD plug-ins send plain colour images.
namespace vim
{
    public partial class SMarker
    {
        public enum SMarkerMedia
        {
            TYPE_MEDIA_NONE = 0,
            TYPE_MEDIA_COLOR = 1,
        }
    }
}
