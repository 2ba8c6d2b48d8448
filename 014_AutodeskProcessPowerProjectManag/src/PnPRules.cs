/*
 * Defines named rules and a collection of them, with XML persistence. A PnPClassRule ties a table
 * name to an operator tree; its Execute validates once against the context and then runs the
 * operator, and derived rules extend that pattern. The collection serializes with XmlSerializer,
 * passing any rule types added through EnlistRuleForSerialization. Those types must therefore be
 * enlisted before reading or writing XML that contains them. The file and stream helpers wrap
 * shared StreamWriter and StreamReader methods.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using Autodesk.AutoCAD.Runtime;
using acData=Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.DataLinks;

namespace Autodesk.ProcessPower.ProjectManager
{
    [Serializable()]
    public class PnPRulesCollection : PnPGenericNamedCollection<PnPRule>
    {
        /// <summary>
        /// Process-wide list of extra rule types that the collection's methods hand to
        /// XmlSerializer.
        /// </summary>
        private static List<Type> s_extraRuleType;
        public PnPRulesCollection() { }
        /// <summary>
        /// A type that is already listed is ignored, so repeated enlistment adds nothing.
        /// </summary>
        internal static void EnlistRuleForSerialization(Type ruletype)
        {
            if(s_extraRuleType==null)s_extraRuleType = new List<Type>();
            if(!s_extraRuleType.Contains(ruletype))
            s_extraRuleType.Add(ruletype);
        }
        public void ToXmlFile(string filename)
        {
            StreamWriter writer = new StreamWriter(filename);
            ToXmlStreamWriter(writer);
            writer.Close();
        }
        /// <summary>
        /// The writer is left unclosed, because closing it would also close the caller's stream.
        /// </summary>
        public void ToXmlStream(Stream stream)
        {
            StreamWriter writer = new StreamWriter(stream);
            ToXmlStreamWriter(writer);
        }
        public void ToXmlStreamWriter(StreamWriter writer)
        {
            // s_extraRuleType stays null until EnlistRuleForSerialization has been called at least
            // once. Until then no extra types are passed.
            Type[] extra = s_extraRuleType == null ? new Type[0] : s_extraRuleType.ToArray();
            XmlSerializer serializer = new XmlSerializer(typeof(PnPRulesCollection), extra);
            serializer.Serialize(writer, this);
        }
        /// <summary>
        /// On failure, the reader is closed before `throw;` rethrows with the original stack trace.
        /// On success, it is closed after reading.
        /// </summary>
        public static PnPRulesCollection FromXmlFile(string filename)
        {
            StreamReader reader = new StreamReader(filename);
            PnPRulesCollection group = null;
            try
            {
                group = PnPRulesCollection.FromXmlStreamReader(reader);
            }
            catch (System.Exception)
            {
                reader.Close();
                throw;
            }
            reader.Close();
            return group;
        }
        /// <summary>
        /// Closing the StreamReader also closes the passed stream, on success and on failure alike.
        /// </summary>
        public static PnPRulesCollection FromXmlStream(Stream stream)
        {
            StreamReader reader = new StreamReader(stream);
            PnPRulesCollection group = null;
            try
            {
                group = PnPRulesCollection.FromXmlStreamReader(reader);
            }
            catch (System.Exception)
            {
                reader.Close();
                throw;
            }
            reader.Close();
            return group;
        }
        /// <summary>
        /// Uses the same extra types as the writer, so enlisted rule types read back as themselves.
        /// </summary>
        public static PnPRulesCollection FromXmlStreamReader(StreamReader reader)
        {
            Type[] extra = s_extraRuleType == null ? new Type[0] : s_extraRuleType.ToArray();
            XmlSerializer serializer = new XmlSerializer(typeof(PnPRulesCollection), extra);
            return serializer.Deserialize(reader) as PnPRulesCollection;
        }
    }
    [XmlInclude(typeof(PnPClassRule))]
    [Serializable()]
    public abstract class PnPRule : PnPCollectionItem, ICloneable, IEquatable<PnPRule>
    {
        /// <summary>
        /// Set by a successful Validate. A new or cloned rule starts as false.
        /// </summary>
        protected bool m_Validated;
        public abstract object Clone();
        public abstract bool Equals(PnPRule src);
        public PnPRule()
        {
            m_Validated = false;
        }
        public PnPRule(string name) : base(name) { }
        [XmlIgnore()]
        public bool Validated
        {
            get
            {
                return m_Validated;
            }
        }
        public virtual object Execute(PnPExecuteContext ctx)
        {
            return System.DBNull.Value;
        }
        public virtual void Validate(PnPExecuteContext ctx)
        {
        }
        public void ToXmlFile(string filename)
        {
            StreamWriter writer = new StreamWriter(filename);
            ToXmlStreamWriter(writer);
            writer.Close();
        }
        public void ToXmlStream(Stream stream)
        {
            StreamWriter writer = new StreamWriter(stream);
            ToXmlStreamWriter(writer);
        }
        /// <summary>
        /// Serializes a single rule using only the types reachable through XmlInclude. Unlike the
        /// collection, it does not pass the enlisted extra types.
        /// </summary>
        public void ToXmlStreamWriter(StreamWriter writer)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(PnPRule));
            serializer.Serialize(writer, this);
        }
        public static PnPRule FromXmlFile(string filename)
        {
            StreamReader reader = new StreamReader(filename);
            PnPRule rule = null;
            try
            {
                rule = PnPRule.FromXmlStreamReader(reader);
            }
            catch (System.Exception)
            {
                reader.Close();
                throw;
            }
            reader.Close();
            return rule;
        }
        public static PnPRule FromXmlStream(Stream stream)
        {
            StreamReader reader = new StreamReader(stream);
            PnPRule rule = null;
            try
            {
                rule = PnPRule.FromXmlStreamReader(reader);
            }
            catch (System.Exception)
            {
                reader.Close();
                throw;
            }
            reader.Close();
            return rule;
        }
        public static PnPRule FromXmlStreamReader(StreamReader reader)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(PnPRule));
            return serializer.Deserialize(reader) as PnPRule;
        }
    }
    [Serializable()]
    public class PnPClassRule : PnPRule, IEquatable<PnPClassRule>
    {
        protected string m_classname;
        protected PnPOperator m_operator;
        /// <summary>
        /// A null operator on this side equals only a null operator. Names and class names must
        /// also match.
        /// </summary>
        public virtual bool Equals(PnPClassRule src)
        {
            if (src == null) return false;
            if (this.Operator == null && src.Operator != null) return false;
            return ((this.Operator == null || this.Operator.Equals(src.Operator)) && this.Name == src.Name && this.Classname == src.Classname);
        }
        public override bool Equals(PnPRule src)
        {
            return Equals(src as PnPClassRule);
        }
        public PnPClassRule()
        {
        }
        public PnPClassRule(string name, string classname) : base(name)
        {
            this.m_classname = classname;
        }

        public string Classname
        {
            get
            {
                return this.m_classname;
            }
            set
            {
                this.m_classname = value;
            }
        }
        public PnPOperator Operator
        {
            get
            {
                return this.m_operator;
            }
            set
            {
                this.m_operator = value;
            }
        }

        /// <summary>
        /// A missing operator returns DBNull without validating. Otherwise Validate runs once, and
        /// because m_Validated is not cleared afterward, later changes to Operator or Classname are
        /// not re-checked.
        /// </summary>
        public override object Execute(PnPExecuteContext ctx)
        {
            if (Operator == null) return System.DBNull.Value;
            if (!Validated) Validate(ctx);
            return Operator.Execute(ctx);
        }
        /// <summary>
        /// m_Validated is set last, so a failing table check or operator check leaves the rule
        /// unvalidated, and the next Execute retries.
        /// </summary>
        public override void Validate(PnPExecuteContext ctx)
        {
            ctx.ValidateTable(Classname);
            if (Operator == null) throw new System.Exception(LocalResources.IDS_ERR_INCOMPLETE_RULE);
            Operator.Validate(ctx);
            m_Validated = true;
        }
        public override object Clone()
        {
            PnPClassRule ret = new PnPClassRule();
            ret.Name = this.Name;
            ret.Classname = this.Classname;
            if (Operator != null) ret.Operator = (PnPOperator)Operator.Clone();
            return ret;
        }
    }
}
