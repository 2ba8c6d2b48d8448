/*
 * Splits overall export progress into fractions for the 3D, views, sheets, right-id fix and commit
 * stages. Create builds an instance from the export parameters. Stages that will not run get zero,
 * and the remaining ones are rescaled so their fractions still add up to one.
 */
using vim;

namespace vimexp
{
  public class ProgressSettings
    {
        /// <summary>
        /// The five base fractions total exactly 1.0.
        /// </summary>
        const float ctm_3d = 0.55f;
        const float ctm_views = 0.04f;
        const float ctm_sheets = 0.26f;
        const float ctm_fix_right = 0.12f;
        const float ctm_commit = 0.03f;
        public float tm_3d { get; private set; }
        public float tm_views { get; private set; }
        public float tm_sheets { get; private set; }
        public float tm_fix_right { get; private set; }
        public float tm_commit { get; private set; }
        public float tm_views_and_sheets => tm_views + tm_sheets;
        public float tm_export => tm_3d + tm_views + tm_sheets;

        void Init(ExportParams exportParams, bool needFixRightId)
        {
            tm_3d = ctm_3d;
            tm_views = ctm_views;
            tm_sheets = ctm_sheets;
            tm_fix_right = ctm_fix_right;
            tm_commit = ctm_commit;
            var sum = 0f;
            if (!exportParams.model3d)
            {
                tm_3d = 0;
                sum += ctm_3d;
            }
            if (!exportParams.views_within_model)
            {
                tm_views = 0;
                sum += ctm_views;
            }
            if (!exportParams.sheets)
            {
                tm_sheets = 0;
                sum += ctm_sheets;
            }
            // The right-id fix only counts when the 3D model is exported and a fix is requested.
            if (!exportParams.model3d || !needFixRightId)
            {
                tm_fix_right = 0;
                sum += ctm_fix_right;
            }
            // Commit is never dropped, so sum is at most 0.97 and the divisor stays positive.
            // Example: sheets only with no fix drops 0.55+0.04+0.12 = 0.71, giving kScale =
            // 1/0.29. Sheets then become about 0.897 and commit about 0.103.
            var kScale = 1 / (1f - sum);
            tm_3d *= kScale;
            tm_views *= kScale;
            tm_sheets *= kScale;
            tm_fix_right *= kScale;
            tm_commit *= kScale;
        }

        /// <summary>
        /// Overwrites these two fractions directly. The other stages are left as they are, and
        /// nothing is rescaled afterwards.
        /// </summary>
        public void SetTimes(float tm_commit, float tm_sheets)
        {
            this.tm_commit = tm_commit;
            this.tm_sheets = tm_sheets;
        }

        public static ProgressSettings Create(vim.ExportParams exportParams, bool needFixRightId)
        {
            var p = new ProgressSettings();
            p.Init(exportParams, needFixRightId);
            return p;
        }

    }
}
