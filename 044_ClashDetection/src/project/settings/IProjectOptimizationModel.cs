/*
 * Editable project optimization settings for cloud compression, texture handling and a fallback
 * option, with change tracking, an async apply and a revert.
 */
using System;
using @async;

namespace project.settings
{
    public enum CloudCompresionTypeEnum
    {
        None = -1,
        Low = 0,
        Standart = 1,
        Maximum = 2
    }

    public enum LastHopeOptimizationEnum
    {
        /// <summary>
        /// Off is 1 and On is 0, with None at -1, so any code converting to or from integers must
        /// use these exact values rather than 0 for off.
        /// </summary>
        None = -1,
        Off = 1,
        On = 0
    }

    public interface IProjectOptimizationModel
    {
        CloudCompresionTypeEnum CloudCompresionType { get; set; }
        bool IsCloudCompresionGroupActive { get; }

        bool ShouldTexturesAreOptimizedForDesctop { get; set; }
        bool ShouldTexturesAreOptimizedForIPad { get; set; }
        bool ShouldTexturesArePurged { get; set; }
        bool IsTexturesGroupActive { get; }

        LastHopeOptimizationEnum LastHopeOptimization { get; set; }

        bool IsChanged { get; }

        event Action OnModelWasChanged;
        vibAsyncProcess ApplyChanges();
        void Revert();
    }
}
