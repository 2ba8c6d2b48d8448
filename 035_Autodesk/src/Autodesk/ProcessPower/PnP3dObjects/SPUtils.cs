namespace Autodesk.ProcessPower.PnP3dObjects
{
    /// <summary>
    /// Marshalling helpers for moving wrapper objects across domains
    /// </summary>
    internal class SPUtils
    {
        /// <summary>
        /// Holds no state. The constructor does nothing.
        /// </summary>
        public SPUtils()
        {
        }
    }
}
