using System.Timers;

namespace Evvirel
{
    /// <summary>
    /// Class for BCF settings
    /// </summary>
    public class BcfSettings
    {        
        /// <summary>
        /// Constructor for default settings
        /// </summary>
        public BcfSettings()
        {

        }      

        /// <summary>
        /// Default is 0 until it is set.
        /// </summary>
        public double BcfSectionBoxSizeMultiplicator { get; set; }

        public bool UseCameraPositionFromBcfEnabled { get; set; } = false;
    }

}
