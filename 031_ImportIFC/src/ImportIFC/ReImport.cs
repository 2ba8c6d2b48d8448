/*
 * Supports reimport in three ways: it lists the attribute definitions declared on EntityAttributes
 * once per process, maps an attribute to the internal name of the definition with the same display
 * and category names, and tells which IFC entity types are skipped. The static constructor fills
 * the list before any member is used, and each new ReImport replaces the shared Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using amazon.lib;
using IfcEngine;
using ralveto.db;

namespace ImportIFC
{
	public class ReImport
	{
		static ReImport()
		{
			CreateListAttributes();
		}

		private readonly HashSet<string> _skippedTypes = new() { "ifcsite", "ifcproject", "ifcbuilding" };

		public ReImport()
		{
			Instance = this;
		}

		public static ReImport Instance { get; private set; }
		private static List<Attrib> Attributes { get; set; }

		static void CreateListAttributes()
		{
			try
			{
				var fieldsInfo = typeof(EntityAttributes).GetFields(BindingFlags.Public | BindingFlags.Static);
				// Collects every public static Attrib field of EntityAttributes. If reflection
				// throws, Attributes stays null and UpdateEvvirelAttribute would then fail.
				var obj = fieldsInfo.Where(c => c.FieldType.FullName == "vib.db.Attrib").Select(f => f.GetValue(""));
				Attributes = obj.OfType<Attrib>().ToList();
			}
			catch (Exception e)
			{
				Log.Write("Exception by createListAttributes: {0}", e);
			}
		}

		private static string GetNodeType(IntPtr iChildInstance)
		{
			Engine.engiGetEntityName(Engine.sdaiGetInstanceType(iChildInstance), Engine.sdaiUNICODE, out var iStringResult);
			return Marshal.PtrToStringUni(iStringResult);
		}

		public bool ShouldNodeBeSkipped(IntPtr iChildInstance)
		{
			// The entity name is lower-cased, so IfcSite and IFCSITE are both skipped.
			var nodeType = GetNodeType(iChildInstance).ToLower();
			return _skippedTypes.Contains(nodeType);
		}

		public static void UpdateEvvirelAttribute(AttribBase attrib)
		{
			// The first definition with matching display and category names wins; with no match,
			// the name is left as it is.
			var actual = Attributes.FirstOrDefault(a => attrib.display_name == a.display_name && attrib.category_display_name == a.category_display_name);
			if (actual != null)
				attrib.name = actual.name;
		}
	}
}
