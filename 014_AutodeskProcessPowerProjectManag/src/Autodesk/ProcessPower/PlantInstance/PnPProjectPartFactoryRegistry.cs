using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Reflection;
using Autodesk.ProcessPower.ProjectManager;
using RegUtils = Autodesk.ProcessPower.Common.RegUtils;

namespace Autodesk.ProcessPower.PlantInstance
{
    /// <summary>
    /// Name-to-factory lookup that fills itself on demand from the XML registry file in the
    /// vertical's folder.
    /// </summary>
    public class PnPProjectPartFactoryRegistry
    {

        //as part of each part's project type, there should be a deault out-of-box assembly, which contains a factory type 
        //which derives PnPProjectPartFactory. we need to build a project part registry file(Assembly + PartType)
        //in this function, if the given partName already in the PM's tag file, retrieve the specific entry from the tag-xml file and 
        //load a factory from there, then enlist into the dictionary.
        private static bool LoadFromTagRegistryFile(string partName)
        {
            string projRegFile = RegUtils.GetAcadVerticalPath("ProjectPartRegistry.xml");
            // A missing file shows a message box on every lookup miss, as nothing is cached after
            // a failure.
            if (!File.Exists(projRegFile))
            {
                MessageBox.Show(String.Format(LocalResources.IDS_PROJECT_XML_NOTFOUND, projRegFile),
                                  LocalResources.IDS_PROJECT_XML_NOTFOUND_TITLE);
                return false;
            }
            // The file is read again on each call; a malformed file throws out of this method and
            // its callers.
            PnPProjectPartRegistry ppartReg = PnPProjectPartRegistry.FromXmlFile(projRegFile);
            if (ppartReg.Contains(partName))
            {
                ConstructorInfo ci = null;
                PnPProjectPartType ppartType = ppartReg[partName];
                string typeName = ppartType.Name;
                string assembly = ppartType.AssemblyFile;//no path

                Type t = null;
                // With an assembly file name the type is looked up in that assembly under the
                // vertical path, and load errors just leave the type null; without one,
                // Type.GetType resolves it from the loaded context.
                if (!String.IsNullOrEmpty(ppartType.AssemblyFile))
                {
                    assembly = RegUtils.GetAcadVerticalPath(assembly);
                    try
                    {
                        t = Assembly.LoadFrom(assembly).GetType(ppartType.FactoryType);
                    }
                    catch
                    {
                    }
                }
                else
                    t = System.Type.GetType(ppartType.FactoryType);
                Object obj = null;
                if (t == null) return false;
                // The factory needs a public parameterless constructor, otherwise obj stays null
                // and false is returned.
                ci = t.GetConstructor(Type.EmptyTypes);
                if (ci != null)
                    obj = ci.Invoke(null);
                PnPProjectPartFactory ppartFactory = null;
                try
                {
                    // A constructed object of the wrong type makes the cast throw, which is
                    // swallowed, so the part is treated as not found.
                    ppartFactory = (PnPProjectPartFactory)obj;
                }
                catch (Exception)
                {
                }
                if (ppartFactory != null)
                {

                    // Enlisted under the entry's Name, which must equal partName for the callers'
                    // follow-up lookup to succeed.
                    Enlist(ppartType.Name, ppartFactory);
                    return true;
                }
            }
            return false;
        }

        // This registry associates each name with a creation function
        static Dictionary<String, PnPProjectPartFactory> m_reg = new Dictionary<string, PnPProjectPartFactory>();
        public static void Enlist(String strName, PnPProjectPartFactory factory)
        {
            if (String.IsNullOrEmpty(strName) || (factory == null)) return;
            // Dictionary.Add throws if the name is already enlisted, so a second registration of
            // one name fails.
            PnPProjectPartFactoryRegistry.m_reg.Add(strName, factory);
        }

        // Returns a project part factory with the specified name
        public static PnPProjectPartFactory GetFactory(String strName)
        {
            // A cache miss goes to the XML file, which may show UI or throw.
            if (String.IsNullOrEmpty(strName)) return null;
            if (PnPProjectPartFactoryRegistry.m_reg.ContainsKey(strName) == true)
            {
                return PnPProjectPartFactoryRegistry.m_reg[strName];
            }
            //load from tag registry file
            if (LoadFromTagRegistryFile(strName))
                return PnPProjectPartFactoryRegistry.m_reg[strName];

            return null;
        }

        public static bool IsEnlisted(String strName)
        {
            if (String.IsNullOrEmpty(strName)) return false;
            if (PnPProjectPartFactoryRegistry.m_reg.ContainsKey(strName))
                return true;
            if (LoadFromTagRegistryFile(strName) && PnPProjectPartFactoryRegistry.m_reg.ContainsKey(strName))
            {
                return true;
            }

            return false;
        }



    }
}
