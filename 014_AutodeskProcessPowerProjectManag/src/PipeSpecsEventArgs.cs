/*
 * Carries the kind of pipe-spec operation for an event; the constructor sets it, and the
 * OpertionType property can read or replace it later.
 */
using System.Linq.Expressions;

namespace Autodesk.ProcessPower.ProjectManager
{
    public class PipeSpecsEventArgs
    {
        private PipeSpecsOperation m_operationType;

        public PipeSpecsOperation OpertionType
        {
            get
            {
                return m_operationType;
            }
            set
            {
                m_operationType = value;
            }
        }

        public PipeSpecsEventArgs(PipeSpecsOperation operation)
        {
            m_operationType = operation;
        }
    }
}
