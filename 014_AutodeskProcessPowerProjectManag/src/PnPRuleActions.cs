/*
 * Builds the expression trees that rules evaluate. Operators produce values, variables read and
 * write named data through an abstract execution context, and composite operators combine child
 * operators. A caller supplies a concrete PnPExecuteContext, and Execute on the root walks the
 * tree. Variables hand each read and write to GetVariableValue and SetVariableValue, then copy the
 * context's Failed flag onto themselves. Switches map case keys to operators through two
 * structures: a list kept for serialization and a dictionary kept for lookup. Operators support
 * deep Clone and structural Equals, and XmlInclude registers the operator subtypes for XML
 * serialization.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Autodesk.AutoCAD.Runtime;
using acData = Autodesk.AutoCAD.DatabaseServices;
using acGeom = Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.ObjectManager;
using Autodesk.ProcessPower.DataLinks;
using System.Data.SqlTypes;
using Autodesk.ProcessPower.Common;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Carries the outcome status and the variable involved when a context reports a failed read or
    /// write through its events.
    /// </summary>
    public class VariableOperationFailedEventArgs : EventArgs
    {
        public VariableOperationStatus Status;
        public PnPVariable Variable;
        public VariableOperationFailedEventArgs(VariableOperationStatus s, PnPVariable v)
        {
            Status = s;
            Variable = v;
        }
    }
    /// <summary>
    /// Abstract bridge between operators and the data they touch. Subclasses decide how each kind
    /// of variable is read, written and validated, and how a table name is checked.
    /// </summary>
    public abstract class PnPExecuteContext
    {
        private bool m_bFailed;
        public event GetVariableValueFailedHandler GetVariableValueFailed;
        /// <summary>
        /// Write failures use the same handler type as read failures, so one subscriber method can
        /// serve both events.
        /// </summary>
        public event GetVariableValueFailedHandler SetVariableValueFailed;
        public abstract object GetVariableValue(PnPVariable prop);
        public abstract void SetVariableValue(PnPVariable prop, object val);
        public abstract void ValidateVariable(PnPVariable prop);
        public abstract void ValidateTable(string tabname);
        public PnPExecuteContext()
        {
        }
        /// <summary>
        /// The delegate is copied to a local before the null check. An unsubscribe on another
        /// thread between the check and the call then cannot leave a null to invoke.
        /// </summary>
        public void OnGetVariableValueFailed(VariableOperationFailedEventArgs e)
        {
            GetVariableValueFailedHandler handler = GetVariableValueFailed;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        public void OnSetVariableValueFailed(VariableOperationFailedEventArgs e)
        {
            GetVariableValueFailedHandler handler = SetVariableValueFailed;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        /// <summary>
        /// Operators only read this flag. Once set, it carries over to every later variable read
        /// until the context's owner clears it.
        /// </summary>
        public bool Failed
        {
            get
            {
                return m_bFailed;
            }
            set
            {
                m_bFailed = value;
            }
        }
    }
    /// <summary>
    /// XmlInclude lists the operator subtypes so that XmlSerializer can write and read fields typed
    /// as PnPOperator or PnPVariable using their real subtype.
    /// </summary>
    [XmlInclude(typeof(PnPSwitch))]
    [XmlInclude(typeof(PnPAssignment))]
    [XmlInclude(typeof(PnPLiteral))]
    [XmlInclude(typeof(PnPTableColumn))]
    [XmlInclude(typeof(PnPAnyRelatedTableColumn))]
    [XmlInclude(typeof(PnPRelatedTableColumn))]
    [XmlInclude(typeof(PnPVariable))]
    [XmlInclude(typeof(PnPObjectProperty))]
    [XmlInclude(typeof(PnPCategoryProperty))]
    [XmlInclude(typeof(PnPProjectProperty))]
    [XmlInclude(typeof(PnPDrawingProperty))]
    [Serializable()]
    public abstract class PnPOperator : ICloneable, IEquatable<PnPOperator>
    {
        private bool m_bFailed;
        /// <summary>
        /// Subclasses compare structure. Each override here returns false for null or for an
        /// operator of another type.
        /// </summary>
        public abstract bool Equals(PnPOperator src);
        public abstract object Clone();
        public PnPOperator()
        {
        }
        /// <summary>
        /// The base behavior yields DBNull, which serves throughout as the "no result" value.
        /// </summary>
        public virtual object Execute(PnPExecuteContext ctx)
        {
            return System.DBNull.Value;
        }
        public virtual void Validate(PnPExecuteContext ctx)
        { }
        /// <summary>
        /// Holds this operator's failure state from its last variable read. It is runtime state, so
        /// it is excluded from XML.
        /// </summary>
        [XmlIgnore()]
        public bool Failed
        {
            get
            {
                return m_bFailed;
            }
            set
            {
                m_bFailed = value;
            }
        }

        /// <summary>
        /// BeginExecute clears only this operator's flag, not the context's. EndExecute therefore
        /// reports any failure the context holds, including one left over from an earlier read.
        /// </summary>
        protected void BeginExecute(PnPExecuteContext ctx)
        {
            this.Failed = false;
        }
        protected void EndExecute(PnPExecuteContext ctx)
        {
            this.Failed = ctx.Failed;
        }
    }
    /// <summary>
    /// One key-to-action pair of a switch. Equals compares keys by their string form, so an int key
    /// 1 equals a string key "1" here, even though the switch's dictionary treats them as different
    /// keys.
    /// </summary>
    public class PnPCase : ICloneable, IEquatable<PnPCase>
    {
        protected object m_key;
        protected PnPOperator m_action;
        public virtual bool Equals(PnPCase src)
        {
            if (src == null) return false;
            if (Key == null)
            {
                if (src.Key != null) return false;
            }
            else
            {
                if (src.Key == null) return false;
                if (Key.ToString() != src.Key.ToString()) return false;
            }
            if (Action == null)
            {
                if (src.Action != null) return false;
            }
            else
            {
                if (!Action.Equals(src.Action)) return false;
            }
            return true;
        }
        public PnPCase() { }
        public PnPCase(object key, PnPOperator action)
        {
            m_key = key;
            m_action = action;
        }
        public object Key
        {
            get
            {
                return m_key;
            }
            set
            {
                m_key = value;
            }
        }
        public PnPOperator Action
        {
            get
            {
                return m_action;
            }
            set
            {
                m_action = value;
            }
        }
        /// <summary>
        /// The clone shares the key object and deep-clones the action.
        /// </summary>
        public object Clone()
        {
            PnPCase c = new PnPCase();
            c.Key = this.Key;
            if (Action != null)
            {
                c.Action = (PnPOperator)Action.Clone();
            }
            return c;
        }
    }
    [Serializable()]
    public class PnPSwitch : PnPOperator, IEquatable<PnPSwitch>
    {
        /// <summary>
        /// Operator whose result selects the case to run.
        /// </summary>
        protected PnPOperator m_swop;
        /// <summary>
        /// The ordered list is the serialized form and drives equality and cloning. m_casemap
        /// mirrors it for lookups by key.
        /// </summary>
        protected List<PnPCase> m_cases;
        protected PnPOperator m_defop;
        /// <summary>
        /// Keys use their own Equals and GetHashCode, so a boxed 1 and the string "1" are distinct
        /// keys.
        /// </summary>
        protected Dictionary<object, PnPOperator> m_casemap;

        /// <summary>
        /// Cases are compared position by position, so the same cases in a different order are
        /// unequal.
        /// </summary>
        public virtual bool Equals(PnPSwitch src)
        {
            if (src == null) return false;
            if (SwitchOperand == null)
            {
                if (src.SwitchOperand != null) return false;
            }
            else 
            {
                if(!SwitchOperand.Equals(src.SwitchOperand)) return false;
            }

            if (Default == null)
            {
                if (src.Default != null) return false;
            }
            else
            {
                if (!Default.Equals(src.Default)) return false;
            }

            if (CaseItems.Count != src.CaseItems.Count) return false;
            for (int i = 0; i < CaseItems.Count; i++)
            {
                if (!CaseItems[i].Equals(src.CaseItems[i])) return false;
            }
            
            return true;
        }
        public override bool Equals(PnPOperator src)
        {
            return Equals(src as PnPSwitch);
        }
        public PnPSwitch()
        {
            m_cases = new List<PnPCase>();
            m_swop = null;
            m_defop = null;
            m_casemap = new Dictionary<object, PnPOperator>();
        }
        public PnPSwitch(PnPOperator swop, PnPOperator defop)
        {
            m_cases = new List<PnPCase>();
            m_swop = swop;
            m_defop = defop;
            m_casemap = new Dictionary<object, PnPOperator>();
        }
        public PnPOperator SwitchOperand
        {
            get
            {
                return m_swop;
            }
            set
            {
                m_swop = value;
            }
        }
        public List<PnPCase> CaseItems
        {
            get
            {
                return m_cases;
            }
            // Used by the XML reader and other setters. Duplicate keys throw IDS_ERR_CASE_EXISTS.
            // The old dictionary is replaced along with the list.
            set
            {
                m_cases = new List<PnPCase>();
                m_casemap = new Dictionary<object, PnPOperator>();
                foreach (PnPCase ci in value)
                {
                    AddCase(ci);
                }
            }
        }
        /// <summary>
        /// Keeps the list and the dictionary in step. A duplicate key throws before either one is
        /// changed, and a null key makes the dictionary throw ArgumentNullException.
        /// </summary>
        public void AddCase(PnPCase ci)
        {
            if (m_casemap.ContainsKey(ci.Key))
            {
                throw new System.Exception(LocalResources.IDS_ERR_CASE_EXISTS);
            }
            else
            {
                m_cases.Add(ci);
                m_casemap.Add(ci.Key, ci.Action);
            }
        }
        /// <summary>
        /// Consults only the dictionary, not the list.
        /// </summary>
        public bool HasCase(object caseval)
        {
            return m_casemap.ContainsKey(caseval);
        }
        /// <summary>
        /// Runs a linear search of the list using each key's own Equals, independent of the
        /// dictionary. Returns null when no case matches.
        /// </summary>
        public PnPCase FindCase(object caseval)
        {
            foreach (PnPCase ci in m_cases)
            {
                if (ci.Key.Equals(caseval)) return ci;
            }
            return null;
        }
        /// <summary>
        /// Throws when the key is absent. Otherwise it removes the first matching list entry and
        /// breaks at once, so the list is not changed while it is still being enumerated. It then
        /// drops the key from the dictionary.
        /// </summary>
        public void RemoveCase(object caseval)
        {
            if (!m_casemap.ContainsKey(caseval))
            {
                throw new System.Exception(LocalResources.IDS_ERR_CASE_EXISTS);
            }
            else
            {
                foreach (PnPCase ci in m_cases)
                {
                    if (ci.Key.Equals(caseval))
                    {
                        m_cases.Remove(ci);
                        break;
                    }
                }
                m_casemap.Remove(caseval);
            }
        }
        public PnPOperator Default
        {
            get
            {
                return m_defop;
            }
            set
            {
                m_defop = value;
            }
        }
        public override object Execute(PnPExecuteContext ctx)
        {
            // Rebuilds the dictionary when its count differs from the list, which happens when
            // cases are added straight to CaseItems, as Clone does. For duplicate keys, the first
            // action wins. For example, a clone with three list cases and an empty map gets all
            // three keys here on its first Execute.
            if(m_casemap==null || CaseItems.Count != m_casemap.Count)
            {
                m_casemap = new Dictionary<object, PnPOperator>();
                foreach (PnPCase ci in CaseItems)
                {
                    if (!m_casemap.ContainsKey(ci.Key))
                    {
                        m_casemap.Add(ci.Key, ci.Action);
                    }
                }
            }
            // m_swop must be set. Its result is looked up by key equality. For example, with cases
            // 1 and 2 and a Default, a result of 3 runs Default; with no Default, the switch
            // returns DBNull.
            object o = m_swop.Execute(ctx);
            PnPOperator op = null;
            if (m_casemap.TryGetValue(o, out op))
            {
                return op.Execute(ctx);
            }
            else if (m_defop != null) return m_defop.Execute(ctx);
            return System.DBNull.Value;
        }
        /// <summary>
        /// Validates the selector, each case action, and Default if present. The selector and every
        /// case action must be non-null at this point.
        /// </summary>
        public override void Validate(PnPExecuteContext ctx)
        {
            m_swop.Validate(ctx);
            foreach (PnPCase ci in m_cases)
            {
                ci.Action.Validate(ctx);
            }
            if (m_defop != null) m_defop.Validate(ctx);
        }
        /// <summary>
        /// Adds the cloned cases straight to the list, leaving the new switch's dictionary empty.
        /// Execute rebuilds it from the list on first use.
        /// </summary>
        public override object Clone()
        {
            PnPSwitch sw = new PnPSwitch();
            if (SwitchOperand != null)
            {
                sw.SwitchOperand = (PnPOperator)SwitchOperand.Clone();
            }
            if (Default != null)
            {
                sw.Default = (PnPOperator)Default.Clone();
            }
            foreach (PnPCase ci in CaseItems)
            {
                sw.CaseItems.Add((PnPCase)ci.Clone());
            }
            return sw;
        }
    }
    /// <summary>
    /// Evaluates a source operator and stores the result in a target variable through the context.
    /// </summary>
    [Serializable()]
    public class PnPAssignment : PnPOperator, IEquatable<PnPAssignment>
    {
        protected PnPVariable m_target;
        protected PnPOperator m_source;

        public virtual bool Equals(PnPAssignment src)
        {
            if (src == null) return false;
            if (Target == null)
            {
                if (src.Target != null) return false;
            }
            else
            {
                if (!Target.Equals(src.Target)) return false;
            }
            if (Source == null)
            {
                return (src.Source == null);
            }

            return Source.Equals(src.Source);
        }

        public override bool Equals(PnPOperator src)
        {
            return Equals(src as PnPAssignment);
        }
        public PnPAssignment()
        {
            m_target = null;
            m_source = null;
        }
        public PnPAssignment(PnPVariable target, PnPOperator source)
        {
            m_target = target;
            m_source = source;
        }
        public PnPVariable Target
        {
            get
            {
                return m_target;
            }
            set
            {
                m_target = value;
            }
        }
        public PnPOperator Source
        {
            get
            {
                return m_source;
            }
            set
            {
                m_source = value;
            }
        }

        /// <summary>
        /// Returns the stored value, so an assignment can itself serve as a source inside a larger
        /// tree. Both Source and Target must be set.
        /// </summary>
        public override object Execute(PnPExecuteContext ctx)
        {
            object v = m_source.Execute(ctx);
            ctx.SetVariableValue(m_target, v);
            return v;
        }
        /// <summary>
        /// The source subtree is validated before the target variable.
        /// </summary>
        public override void Validate(PnPExecuteContext ctx)
        {
            m_source.Validate(ctx);
            ctx.ValidateVariable(m_target);
        }
        /// <summary>
        /// Deep-clones both ends, leaving either one null when the original has none.
        /// </summary>
        public override object Clone()
        {
            PnPAssignment a = new PnPAssignment();
            if (Target != null)
            {
                a.Target = (PnPVariable)Target.Clone();
            }
            if (Source != null)
            {
                a.Source = (PnPOperator)Source.Clone();
            }
            return a;
        }
    }
    /// <summary>
    /// Constant operator. Execute hands back the stored object itself, and Validate has nothing to
    /// check.
    /// </summary>
    [Serializable()]
    public class PnPLiteral : PnPOperator, IEquatable<PnPLiteral>
    {
        protected object m_value;

        /// <summary>
        /// When both values exist, they are compared by string form, so 1 and "1" are equal and
        /// DBNull equals DBNull. When either value is null, the two are equal only if both are
        /// null.
        /// </summary>
        public virtual bool Equals(PnPLiteral src)
        {
            if (src == null) return false;
            if (Value == null || src.Value == null) return (Value == src.Value);
            return (Value.ToString() == src.Value.ToString());
        }

        public override bool Equals(PnPOperator src)
        {
            return Equals(src as PnPLiteral);
        }

        /// <summary>
        /// The default value is DBNull rather than null, matching what other operators return for
        /// "no result".
        /// </summary>
        public PnPLiteral()
        {
            m_value = System.DBNull.Value;
        }
        public PnPLiteral(object val)
        {
            m_value = val;
        }

        public object Value
        {
            get
            {
                return m_value;
            }
            set
            {
                m_value = value;
            }
        }

        public override object Execute(PnPExecuteContext ctx)
        {
            return this.Value;
        }
        public override void Validate(PnPExecuteContext ctx)
        {
        }
        /// <summary>
        /// The clone shares the value object rather than duplicating it.
        /// </summary>
        public override object Clone()
        {
            return new PnPLiteral(Value);
        }
    }
    /// <summary>
    /// Base of operators that name a readable and writable piece of data. Comparing against a
    /// non-variable operator passes null to the abstract overload, which each subclass treats as
    /// unequal.
    /// </summary>
    [Serializable()]
    public abstract class PnPVariable : PnPOperator, IEquatable<PnPVariable>
    {
        public abstract bool Equals(PnPVariable src);
        public override bool Equals(PnPOperator src)
        {
            return Equals(src as PnPVariable);
        }
        public PnPVariable()
        {
        }
    }
    /// <summary>
    /// Names a column of the current table row. Equality and cloning use only the column name.
    /// </summary>
    [Serializable()]
    public class PnPTableColumn : PnPVariable, IEquatable<PnPTableColumn>
    {
        protected string m_colname;
        public virtual bool Equals(PnPTableColumn src)
        {
            if(src == null) return false;
            return (ColumnName == src.ColumnName);
        }
        public override bool Equals(PnPVariable src)
        {
            return Equals(src as PnPTableColumn);
        }
        public PnPTableColumn()
        {
            m_colname = string.Empty;
        }
        public PnPTableColumn(string propertyname)
        {
            m_colname = propertyname;
        }        

        public string ColumnName
        {
            get 
            {
                return m_colname;
            }
            set 
            {
                m_colname = value;
            }
        }
        /// <summary>
        /// BeginExecute and EndExecute bracket the read. The finally block copies the context's
        /// Failed flag even when the read throws.
        /// </summary>
        public override object Execute(PnPExecuteContext ctx)
        {
            BeginExecute(ctx);
            try
            {
                return ctx.GetVariableValue(this);
            }
            finally
            {
                EndExecute(ctx);
            }
        }
        public override void Validate(PnPExecuteContext ctx)
        {
            ctx.ValidateVariable(this);
        }
        public override object Clone()
        {
            return new PnPTableColumn(ColumnName);
        }

    }
    /// <summary>
    /// Identifies a column by table name and column name. Equals compares both, and Clone copies
    /// both.
    /// </summary>
    [Serializable()]
    public class PnPAnyRelatedTableColumn : PnPVariable, IEquatable<PnPAnyRelatedTableColumn>
    {
        protected string m_tabname;
        protected string m_colname;
        protected bool m_failed;
        public virtual bool Equals(PnPAnyRelatedTableColumn src)
        {
            if (src == null) return false;
            return (TableName == src.TableName && ColumnName == src.ColumnName);
        }

        public override bool Equals(PnPVariable src)
        {
            return Equals(src as PnPAnyRelatedTableColumn);
        }

        public PnPAnyRelatedTableColumn()
        {
            m_tabname = string.Empty;
            m_colname = string.Empty;
        }
        public PnPAnyRelatedTableColumn(string tabname, string propertyname)
        {
            m_tabname = tabname;
            m_colname = propertyname;
        }

        public string TableName
        {
            get
            {
                return m_tabname;
            }
            set
            {
                m_tabname = value;
            }
        }
        public string ColumnName
        {
            get
            {
                return m_colname;
            }
            set
            {
                m_colname = value;
            }
        }
        public override object Execute(PnPExecuteContext ctx)
        {
            BeginExecute(ctx);
            try
            {
                return ctx.GetVariableValue(this);
            }
            finally
            {
                EndExecute(ctx);
            }
        }
        public override void Validate(PnPExecuteContext ctx)
        {
            ctx.ValidateVariable(this);
        }
        public override object Clone()
        {
            return new PnPAnyRelatedTableColumn(TableName, ColumnName);
        }
    }
    /// <summary>
    /// Identifies a column reached through a named relationship type, source role and target role.
    /// All five strings must match for two instances to be equal.
    /// </summary>
    [Serializable()]
    public class PnPRelatedTableColumn : PnPVariable, IEquatable<PnPRelatedTableColumn>
    {
        protected string m_rtname;
        protected string m_srole;
        protected string m_trole;
        protected string m_tabname;
        protected string m_colname;
        public virtual bool Equals(PnPRelatedTableColumn src)
        {
            if (src == null) return false;
            return (TableName == src.TableName && 
                ColumnName == src.ColumnName && 
                RelationshipTypeName == src.RelationshipTypeName &&
                SourceRole == src.SourceRole &&
                TargetRole == src.TargetRole);
        }

        public override bool Equals(PnPVariable src)
        {
            return Equals(src as PnPRelatedTableColumn);
        }

        public PnPRelatedTableColumn()
        {
            m_rtname = string.Empty;
            m_srole = string.Empty;
            m_trole = string.Empty;
            m_tabname = string.Empty;
            m_colname = string.Empty;
        }
        public PnPRelatedTableColumn(string rtype, string srole, string trole, string tabname, string propertyname)
        {
            m_rtname = rtype;
            m_srole = srole;
            m_trole = trole;
            m_tabname = tabname;
            m_colname = propertyname;
        }

        public string RelationshipTypeName
        {
            get
            {
                return m_rtname;
            }
            set
            {
                m_rtname = value;
            }
        }
        public string SourceRole
        {
            get
            {
                return m_srole;
            }
            set
            {
                m_srole = value;
            }
        }
        public string TargetRole
        {
            get
            {
                return m_trole;
            }
            set
            {
                m_trole = value;
            }
        }
        public string TableName
        {
            get
            {
                return m_tabname;
            }
            set
            {
                m_tabname = value;
            }
        }
        public string ColumnName
        {
            get
            {
                return m_colname;
            }
            set
            {
                m_colname = value;
            }
        }
        public override object Execute(PnPExecuteContext ctx)
        {
            BeginExecute(ctx);
            try
            {
                return ctx.GetVariableValue(this);
            }
            finally
            {
                EndExecute(ctx);
            }
        }
        public override void Validate(PnPExecuteContext ctx)
        {
            ctx.ValidateVariable(this);
        }
        public override object Clone()
        {
            return new PnPRelatedTableColumn(RelationshipTypeName, SourceRole, TargetRole, TableName, ColumnName);
        }
    }
    /// <summary>
    /// Identifies a property by category name and property name. The default constructor leaves
    /// both null.
    /// </summary>
    [Serializable()]
    public class PnPObjectProperty : PnPVariable, IEquatable<PnPObjectProperty>
    {
        public static string Styles="Styles";
        public static string GraphicalStyle = "GraphicalStyle";
        private string m_propname;
        private string m_category;
        public virtual bool Equals(PnPObjectProperty src)
        {
            if (src == null) return false;
            return CategoryName == src.CategoryName && PropertyName == src.PropertyName;
        }
        public override bool Equals(PnPVariable src)
        {
            return Equals(src as PnPObjectProperty);
        }
        public PnPObjectProperty() { }
        public PnPObjectProperty(string category, string propertyname)
        {
            m_category = category;
            m_propname = propertyname;
        }
        public string CategoryName
        {
            get
            {
                return m_category;
            }
            set
            {
                m_category = value;
            }
        }
        public string PropertyName
        {
            get
            {
                return m_propname;
            }
            set
            {
                m_propname = value;
            }
        }
        public override object Execute(PnPExecuteContext ctx)
        {
            BeginExecute(ctx);
            try
            {
                return ctx.GetVariableValue(this);
            }
            finally
            {
                EndExecute(ctx);
            }
        }
        public override void Validate(PnPExecuteContext ctx)
        {
            ctx.ValidateVariable(this);
        }
        public override object Clone()
        {
            return new PnPObjectProperty(CategoryName, PropertyName);
        }
    }
    /// <summary>
    /// Abstract base for category/property pairs. It defines reading and validation but leaves
    /// Clone to subclasses, so each copy keeps its concrete type.
    /// </summary>
    [Serializable()]
    public abstract class PnPCategoryProperty : PnPVariable, IEquatable<PnPCategoryProperty>
    {
        private string m_propname;
        private string m_category;
        public virtual bool Equals(PnPCategoryProperty src)
        {
            if (src == null) return false;
            return CategoryName == src.CategoryName && PropertyName == src.PropertyName;
        }
        public override bool Equals(PnPVariable src)
        {
            return Equals(src as PnPCategoryProperty);
        }
        public PnPCategoryProperty() { }
        public PnPCategoryProperty(string category, string propertyname)
        {
            m_category = category;
            m_propname = propertyname;
        }
        public string CategoryName
        {
            get
            {
                return m_category;
            }
            set
            {
                m_category = value;
            }
        }
        public string PropertyName
        {
            get
            {
                return m_propname;
            }
            set
            {
                m_propname = value;
            }
        }
        public override object Execute(PnPExecuteContext ctx)
        {
            BeginExecute(ctx);
            try
            {
                return ctx.GetVariableValue(this);
            }
            finally
            {
                EndExecute(ctx);
            }
        }
        public override void Validate(PnPExecuteContext ctx)
        {
            ctx.ValidateVariable(this);
        }
    }
    [Serializable()]
    public class PnPProjectProperty : PnPCategoryProperty, IEquatable<PnPProjectProperty>
    {
        /// <summary>
        /// The cast plus the base call run the name comparison in PnPCategoryProperty directly.
        /// This avoids virtual dispatch back into the override below, which would recurse.
        /// </summary>
        public virtual bool Equals(PnPProjectProperty src)
        {
            if (src == null) return false;
            return base.Equals((PnPCategoryProperty)src);
        }
        /// <summary>
        /// Requires the other side to be a project property, so a drawing property with the same
        /// names compares unequal.
        /// </summary>
        public override bool Equals(PnPCategoryProperty src)
        {
            return Equals(src as PnPProjectProperty);
        }
        public PnPProjectProperty() { }
        public PnPProjectProperty(string category, string propertyname):base(category, propertyname) { }
        public override object Clone()
        {
            return new PnPProjectProperty(CategoryName, PropertyName);
        }
    }
    [Serializable()]
    public class PnPDrawingProperty : PnPCategoryProperty, IEquatable<PnPDrawingProperty>
    {
        /// <summary>
        /// Names are compared by the base, and a project property with the same names compares
        /// unequal.
        /// </summary>
        public virtual bool Equals(PnPDrawingProperty src)
        {
            if (src == null) return false;
            return base.Equals((PnPCategoryProperty)src);
        }
        public override bool Equals(PnPCategoryProperty src)
        {
            return Equals(src as PnPDrawingProperty);
        }
        public PnPDrawingProperty() { }
        public PnPDrawingProperty(string category, string propertyname):base(category, propertyname) { }
        public override object Clone()
        {
            return new PnPDrawingProperty(CategoryName, PropertyName);
        }
    }
}
