/*
 * Stores the binding that runs a named rule for a table: the rule name, the table name, an action
 * and a target object. Equals compares those four values but not the item's Name, so two triggers
 * that differ only in name are equal. Clone copies the fields as they are, without cloning Target.
 */
using System;
using System.Xml.Serialization;
using Autodesk.AutoCAD.Runtime;
using acData = Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.ObjectManager;
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.DataLinks;

namespace Autodesk.ProcessPower.ProjectManager
{
    [Serializable()]
    public class PnPTrigger : PnPCollectionItem, ICloneable, IEquatable<PnPTrigger>
    {
        private PnPTriggerAction m_action;
        private string m_rule;
        private string m_tableName;
        private PnPTargetObject m_target;
        public virtual bool Equals(PnPTrigger src)
        {
            if (src == null) return false;
            // Action and Target are compared with ==, so their meaning follows the equality of
            // those types.
            return RuleName == src.RuleName && TableName == src.TableName && 
                Action == src.Action && Target == src.Target;
        }
        public PnPTrigger()
        {
        }
        ~PnPTrigger()
        {
        }
        public virtual void Dispose()
        {
        }
        public virtual object Clone()
        {
            // The object initializer assigns the private fields directly. Name is set through the
            // inherited property.
            return new PnPTrigger
            {
                m_action = this.m_action,
                Name = this.Name,
                m_rule = this.m_rule,
                m_tableName = this.m_tableName,
                m_target = this.m_target
            };
        }
        public string RuleName
        {
            get
            {
                return m_rule;
            }
            set
            {
                m_rule = value;
            }
        }
        public string TableName
        {
            get
            {
                return m_tableName;
            }
            set
            {
                m_tableName = value;
            }
        }
        public PnPTriggerAction Action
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
        public PnPTargetObject Target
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
    }
}
