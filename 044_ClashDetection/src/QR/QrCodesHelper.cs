/*
 * Shared QR utilities: an availability check, URL-to-module-matrix generation, and a statistics
 * report for generated QR exports. Both generation and the check depend on running standalone with
 * a loaded, non-local project.
 */
using ActionType = vim.StatActionType;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;
using QRCoder;
using System.Threading.Tasks;
using aux;
using amazon;
using vim.AppOp;

namespace QR
{
    public static class QrCodesHelper
    {
        /// <summary>
        /// Modules of quiet zone QRCoder puts around each side of the module matrix.
        /// </summary>
        public const int QrBorder = 4;

        /// <summary>
        /// False when not standalone, when no project is loaded, or when the loaded project is
        /// local.
        /// </summary>
        public static bool IsQrCodesAvailable => RuntimePropertiesShared.IsStandalone.Value && LoadedProject.Instance != null && !LoadedProject.Instance.IsLocal;

        /// <summary>
        /// When QR codes are unavailable, logs a NotSupportedException instead of throwing and
        /// returns null, so callers must handle null. Otherwise it encodes the URL with medium
        /// error correction and returns QRCoder's rows of module bits, quiet zone included.
        /// </summary>
        public static IReadOnlyList<BitArray> GenerateBitsForUrl(string url)
        {
            if (!IsQrCodesAvailable)
            {
                Debug.LogException(GetNotSupportedException());
                return null;
            }

            var eccLevel = QRCodeGenerator.ECCLevel.M;
            var qrCode = QRCodeGenerator.GenerateQrCode(new PayloadGenerator.Url(url), eccLevel);
            return qrCode.ModuleMatrix;
        }

        /// <summary>
        /// Builds the property dictionary on the calling thread, then resumes on the UI
        /// synchronization context before recording the stat. The object options are attached only
        /// when the collection is non-empty.
        /// </summary>
        public static async Task SendStatisticsForGeneratingQr(bool isIssue, string formatName, int count, bool hasError,
            ICollection<string> objectOptions = null)
        {
            var props = new Dictionary<string, string> {
                { "target", isIssue ? "Issue" : "Object" },
                { "format", formatName},
                { "count", count.ToString()},
                { "error", hasError ? "1" : "0" },
            };

            await AsyncUtil.SynchronizationContextUI;

            if (objectOptions != null && objectOptions.Count > 0)
            {
                Statistics.AddStat(ActionType.OptionsForGeneratingQr, props
                    , ("objectOptions", objectOptions));
            }
            else
            {
                Statistics.AddStat(ActionType.OptionsForGeneratingQr, props);
            }
        }

        private static NotSupportedException GetNotSupportedException()
        {
            return new NotSupportedException("Platform is not supported");
        }
    }
}
