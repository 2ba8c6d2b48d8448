/*
 * Maps document-server names to factory objects and fills the map lazily. On a miss, GetFactory
 * and IsEnlisted read an XML registry file, load the named assembly and factory type by
 * reflection, create the factory and enlist it. Factories can also be enlisted directly through
 * Enlist. The map is a static field, so all callers in the process share one set of registrations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.ProcessPower.Common;

namespace Autodesk.ProcessPower.ProjectManager;

public class PnPDocumentServerFactoryRegistry
{
    private static Dictionary<string, PnPDocumentServerFactory> m_reg = new Dictionary<string, PnPDocumentServerFactory>();

    private static bool LoadFromRegistryFile(string partName)
    {
        // If the registry file is missing, this throws, so a lookup for an unknown name can raise
        // an exception instead of returning null.
        string rfname = RegUtils.GetAcadVerticalPath("DocumentServerRegistry.xml");
        if (!File.Exists(rfname))
        {
            throw new Exception(String.Format("Cannot find {0}", rfname));
        }

        PnPDocumentServerRegistry rgs = PnPDocumentServerRegistry.FromXmlFile(rfname);
        if (rgs.Contains(partName))
        {
            Type tfac = null;
            ConstructorInfo cstr = null;
            PnPDocumentServerType dst = rgs[partName];
            string asmfile = dst.AssemblyFile;
            // When an assembly file is given, its path is resolved, the assembly is loaded and the
            // factory type is looked up inside it. Any load failure is swallowed, which leaves
            // tfac null so the method answers false.
            if (!(String.IsNullOrEmpty(dst.AssemblyFile)))
            {
                asmfile = RegUtils.GetAcadVerticalPath(asmfile);
                try
                {
                    Assembly asm = Assembly.LoadFrom(asmfile);
                    tfac = asm.GetType(dst.FactoryType);
                }
                catch { }
            }
            else
            {
                tfac = Type.GetType(dst.FactoryType);
            }

            object oc = null;
            if (tfac == null)
            {
                return false;
            }

            // Only a public parameterless constructor is used; without one, oc stays null and
            // nothing is enlisted.
            cstr = tfac.GetConstructor(Type.EmptyTypes);
            if (cstr != null)
            {
                oc = cstr.Invoke(null);
            }

            PnPDocumentServerFactory fac = null;
            try
            {
                // If the constructed object is not a PnPDocumentServerFactory, the failed cast is
                // swallowed and fac stays null.
                fac = (PnPDocumentServerFactory)oc;
            }
            catch (Exception)
            {
            }

            if (fac != null)
            {
                Enlist(dst.Name, fac);
                return true;
            }
        }

        return false;
    }

    public static void Enlist(string strName, PnPDocumentServerFactory factory)
    {
        if (String.IsNullOrEmpty(strName) || factory == null)
        {
            return;
        }

        // Dictionary.Add throws ArgumentException when the name is already present, so a name
        // cannot be enlisted twice.
        m_reg.Add(strName, factory);
    }

    public static PnPDocumentServerFactory GetFactory(string strName)
    {
        if (String.IsNullOrEmpty(strName))
        {
            return null;
        }

        if (m_reg.ContainsKey(strName))
        {
            return m_reg[strName];
        }
        else if (LoadFromRegistryFile(strName))
        {
            return m_reg[strName];
        }

        return null;
    }

    public static bool IsEnlisted(string strName)
    {
        if (String.IsNullOrEmpty(strName))
        {
            return false;
        }

        if (m_reg.ContainsKey(strName))
        {
            return true;
        }
        else if (LoadFromRegistryFile(strName) && m_reg.ContainsKey(strName))
        {
            return true;
        }

        return false;
    }
}
