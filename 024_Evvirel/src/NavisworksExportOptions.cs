/*
 * Wraps non-null ExportArgs and derives from its parameters the primitive types to export, the
 * line mode and a packed value used in model state.
 */
using System;
using Autodesk.Navisworks.Api;
using vim;

namespace Evvirel
{
    public class NavisworksExportOptions
    {
        public readonly ExportArgs ExportArgs;
        public LinesExportMode LinesExportMode;

        internal NavisworksExportOptions(ExportArgs args)
        {
            ExportArgs = args ?? throw new ArgumentNullException(nameof(args), "Export args must not be null");
            // Triangles and text are always valid; lines and points are added only when their
            // options are on.
            ValidPrimitiveTypes = PrimitiveTypes.Triangles | PrimitiveTypes.Text;

            if (args.export_params.lines)
                ValidPrimitiveTypes |= PrimitiveTypes.Lines;

            if (args.export_params.point_cloud)
                ValidPrimitiveTypes |= PrimitiveTypes.Points;

            // A missing mode becomes the enum's default value.
            LinesExportMode = args.export_params.LinesExportMode.GetValueOrDefault();
        }

        public bool ExportModel3d => ExportArgs.export_params.model3d;
        public bool RenderAppearance => ExportArgs.export_params.render_appearance;
        public bool ExportPointCloud => ExportArgs.export_params.point_cloud;
        public bool ExportLevels => ExportArgs.export_params.levels;
        public bool ExportLines => ExportArgs.export_params.lines;
        public bool AlternativeEvvirelIdForIfc => ExportArgs.export_params.persistent_options?.nw_alternative_evvirelid_for_ifc ?? false;
        public PrimitiveTypes ValidPrimitiveTypes { get; }

        public bool ExporLines => ExportArgs.export_params.lines;

        /// <summary>
        /// Packs the options into one number. The bit pattern of pointCloudDistance, read as an
        /// int, is included only when point cloud export is on, and bits 32 to 34 flag render
        /// appearance, lines and the alternative id. For example, lines alone give 1 &lt;&lt; 33 =
        /// 8589934592.
        /// </summary>
        public unsafe ulong AsModelStateMember
        {
            get
            {
                float dist = ExportArgs.export_params.pointCloudDistance;

                return (ulong)((ExportPointCloud ? *(int*)&dist : 0L)
                       | (RenderAppearance ? 1L << 32 : 0L)
                       | (ExportLines ? 1L << 33 : 0L)
                       | (AlternativeEvvirelIdForIfc ? 1L << 34 : 0L));
            }
        }
    }
}
