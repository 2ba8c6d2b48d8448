/*
 * Abstract base for the add-in's ribbon buttons: each subclass supplies its own OnExecute handler,
 * while the Inventor application reference is one static value shared by every button.
 */
using Inventor;

namespace CyteTra
{
    abstract partial class Button
    {
        /// <summary>
        /// Static, so setting InventorApplication once applies to all Button instances.
        /// </summary>
        static Inventor.Application m_inventorApplication;

        //Definition for the button
        private ButtonDefinition m_buttonDefinition;

        private ButtonDefinitionSink_OnExecuteEventHandler ButtonDefinition_OnExecuteEventDelegate;

        public static Inventor.Application InventorApplication
        {
            get { return m_inventorApplication; }
            set { m_inventorApplication = value; }
        }

        public Inventor.ButtonDefinition ButtonDefinition
        {
            get { return m_buttonDefinition; }
        }
        
        protected abstract void ButtonDefinition_OnExecute(Inventor.NameValueMap context);
    }
}
