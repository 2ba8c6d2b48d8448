/*
 * A toggleable filter that, while active, keeps only markers that StampsHelperShared.IsStamp3D
 * accepts. SetActive returns true only when the state actually flips.
 */
using vim;

namespace issue.filter.custom
{
    public class Stamps3DOnlyCustomCoreFilter : ICoreFilter
    {
        public bool IsActive { get; private set; }
        
        public bool SetActive(bool value) {
            if (IsActive != value) {
                IsActive = value;
                return true;
            }
            return false;
        }

        public bool MatchFilter(Marker marker) {
            if (!IsActive)
                return true;

            return StampsHelperShared.IsStamp3D(marker);
        }
    }
}
