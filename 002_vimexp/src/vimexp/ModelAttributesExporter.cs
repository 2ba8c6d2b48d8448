using System;

namespace vimexp
{
    /// <summary>
    /// Allows to customize model attributes that are exported alongside model
    /// </summary>
    public interface IModelAttributesExporter
    {
        /// <summary>
        /// Saves custom model attributes
        /// </summary>
        /// <param name="entityExport">
        /// Interface used to save model attributes
        /// </param>
        /// <param name="itemId">
        /// Identifier of the element model attributes of which has to be exported
        /// </param>
        /// <seealso cref="EntityExport.ExportDoubleProp" />
        /// <seealso cref="EntityExport.ExportIntProperty" />
        void Export(EntityExport entityExport, int itemId);
    }

    /// <summary>
    /// Adapts a plain callback; the EntityExport argument is not passed to it.
    /// </summary>
    public sealed class DefaultModelAttributesExporter : IModelAttributesExporter
    {
        Action<int> Action { get; }

        public DefaultModelAttributesExporter(Action<int> action)
        {
            Action = action;
        }

        public void Export(EntityExport entityExport, int itemId)
        {
            Action(itemId);
        }
    }
}
