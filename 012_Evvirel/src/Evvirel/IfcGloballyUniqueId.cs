/*
 * Wraps a string identifier that the public constructor sets once and value reads; the protected
 * constructor leaves it null.
 */
namespace Evvirel
{
    public class IfcGloballyUniqueId
    {
        string m_value;
        protected IfcGloballyUniqueId()
        { }
        public IfcGloballyUniqueId(string inVal)
        {
            m_value = inVal;
        }
        //
        //  -- PUBLIC INTERFACE
        //
        public string value
        {
            get { return m_value; }
        }
    }

}
