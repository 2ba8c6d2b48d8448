/*
 * A serializable registry entry that names a project part, the assembly file holding its factory,
 * and the factory's type name.
 */
using System;
using System.Xml.Serialization;
using Autodesk.ProcessPower.Common;

namespace Autodesk.ProcessPower.PlantInstance
{
	[Serializable, XmlType("ProjectPartType", IncludeInSchema = false)]
	public class PnPProjectPartType : PnPCollectionItem
	{
		private string m_assembly;
		private string m_facttype;

		/// <summary>
		/// Parameterless constructor needed by XmlSerializer; the factory type stays null until it
		/// is set.
		/// </summary>
		public PnPProjectPartType()
		{
			this.m_assembly = string.Empty;
		}

		public PnPProjectPartType(string partName, string assembly, string ftype)
			: base(partName)
		{
			this.m_assembly = assembly;
			this.m_facttype = ftype;
		}

		public string AssemblyFile
		{
			set { m_assembly = value; }
			get { return m_assembly; }
		}

		public string FactoryType
		{
			set { m_facttype = value; }
			get { return m_facttype; }
		}
	}
}
