/*
 * Defines a class rule that computes a value with its operator and writes it into one table column
 * of the current row. Execute returns DBNull when there is no operator, and otherwise validates on
 * first use. Under a project execution context, it skips rows whose column the acquisition manager
 * does not report as acquired. While writing, it raises the manager's AcquiringProperty flag
 * unless an outer call already raised it, and it lowers the flag afterward only if it raised it.
 * Equality and cloning extend those of the base class rule with the column name and the two option
 * flags.
 */
using System;
using System.Xml.Serialization;
using Autodesk.AutoCAD.Runtime;
using acData = Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.ObjectManager;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.Common;

namespace Autodesk.ProcessPower.ProjectManager
{
    [Serializable()]
    public class PnPPropertyAcquisitionRule : PnPClassRule, IEquatable<PnPPropertyAcquisitionRule>
    {
        /// <summary>
        /// Column that receives the computed value. It is null only after the default constructor,
        /// and ColumnName then reads as an empty string.
        /// </summary>
        protected PnPTableColumn m_target;
        protected bool m_initializeOnly;
        protected bool m_notOverridable;
        /// <summary>
        /// The cast selects the base overload, which compares operator, name and class name. This
        /// method then adds the column name and both flags. A rule of another type fails the `as`
        /// in the PnPClassRule override below and compares unequal.
        /// </summary>
        public virtual bool Equals(PnPPropertyAcquisitionRule src)
        {
            if (src == null) return false;
            if (!base.Equals((PnPClassRule)src)) return false;
            return (this.ColumnName == src.ColumnName &&
                this.InitializeOnly == src.InitializeOnly &&
                this.NotOverridable == src.NotOverridable);
        }
        public override bool Equals(PnPClassRule src)
        {
            return Equals(src as PnPPropertyAcquisitionRule);
        }
        public PnPPropertyAcquisitionRule()
        {
            m_target = null;
        }
        public PnPPropertyAcquisitionRule(string name, string classname, string colname, PnPOperator source)
            : base(name, classname)
        {
            m_target = new PnPTableColumn(colname);
            Operator = source;
        }
        public bool InitializeOnly
        {
            get
            {
                return m_initializeOnly;
            }
            set
            {
                m_initializeOnly = value;
            }
        }
        public bool NotOverridable
        {
            get
            {
                return m_notOverridable;
            }
            set
            {
                m_notOverridable = value;
            }
        }
        public string ColumnName
        {
            get
            {
                if (m_target != null) return m_target.ColumnName;
                return string.Empty;
            }
            set
            {
                m_target = new PnPTableColumn(value);
            }
        }
        public override object Execute(PnPExecuteContext ctx)
        {
            if (Operator == null) return System.DBNull.Value;

            // Validation runs once per instance while it succeeds. A throwing Validate leaves
            // Validated false, so the next Execute tries again.
            if (!Validated) Validate(ctx);
            
            PnPProjectExecutionContext pctx = null;
            if (ctx is PnPProjectExecutionContext)
            {
                pctx = (PnPProjectExecutionContext)ctx;
                // This check comes before the operator is evaluated, so a column that is not
                // acquired for this row costs no evaluation and is not written.
                if (!pctx.ProjectObject.AcquisitionManager.IsAcquiredProperty(pctx.Row, ColumnName))
                    return System.DBNull.Value;
            }

            object val = Operator.Execute(ctx);
            // A null result becomes DBNull, so the context receives a database-style empty value
            // rather than null.
            if (val == null)
            {
                val = System.DBNull.Value;
            }
            bool bAcquiring = false;
            try
            {
                if (pctx != null)
                {
                    // Records whether an enclosing acquisition already holds the flag. For
                    // example, an outer call sees false and sets it to true; a nested call then
                    // sees true and leaves it alone; only the outer finally resets it to false.
                    bAcquiring = pctx.ProjectObject.AcquisitionManager.AcquiringProperty;
                    if (!bAcquiring) pctx.ProjectObject.AcquisitionManager.AcquiringProperty = true;
                }
                ctx.SetVariableValue(m_target, val);
            }
            finally
            {
                if (pctx != null && !bAcquiring) pctx.ProjectObject.AcquisitionManager.AcquiringProperty = false;
            }
            
            return val;
        }
        /// <summary>
        /// Performs the same checks as the base rule, plus a check of the target column. The base
        /// Validate is not called, so m_Validated is set directly here.
        /// </summary>
        public override void Validate(PnPExecuteContext ctx)
        {
            ctx.ValidateTable(Classname);
            if (Operator == null) throw new System.Exception(LocalResources.IDS_ERR_INCOMPLETE_RULE);
            Operator.Validate(ctx);
            if (m_target != null) m_target.Validate(ctx);
            m_Validated = true;
        }
        public override object Clone()
        {
            PnPPropertyAcquisitionRule ret = new PnPPropertyAcquisitionRule();
            ret.Name = this.Name;
            ret.Classname = this.Classname;
            // Copied through the property, so a source with no target gets a column with an empty
            // name. ColumnName reads empty for both, so the clone stays equal to the source.
            ret.ColumnName = this.ColumnName;
            ret.InitializeOnly = InitializeOnly;
            ret.NotOverridable = NotOverridable;
            // The operator tree is deep-cloned, so edits to the copy's operators do not reach the
            // original. The clone starts unvalidated.
            if (Operator != null) ret.Operator = (PnPOperator)Operator.Clone();
            return ret;
        }
    }
}
