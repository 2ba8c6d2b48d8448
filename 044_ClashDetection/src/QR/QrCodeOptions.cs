/*
 * Immutable rasterizing settings: the pixels per QR module and whether the four-module quiet zone
 * is drawn. Default uses 20 pixels per module with quiet zones.
 */
namespace QR
{
    public readonly struct QrCodeOptions
    {
        public const int QuietZonesOffset = 4;

        private const int DefaultPixelsPerModule = 20;

        public static readonly QrCodeOptions Default = new QrCodeOptions(DefaultPixelsPerModule, true);

        public readonly int PixelsPerModule;
        public readonly bool DrawQuietZones;

        public QrCodeOptions(int pixelsPerModule, bool drawQuietZones)
        {
            PixelsPerModule = pixelsPerModule;
            DrawQuietZones = drawQuietZones;
        }
    }
}
