/*
 * Groups model objects under their assembly, keeping only objects whose IDs are in a
 * caller-supplied set. Each Add takes the assembly's main part and any secondaries found in that
 * set. It removes their IDs from the set so a later Add cannot claim them again, and records the
 * assembly only when something matched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures;
using Tekla.Structures.Model;
using MO = Tekla.Structures.Model.ModelObject;
using Tekla.Structures.Solid;
using vim;
using vimexp;
using amazon.lib;
using Color = Tekla.Structures.Model.UI.Color;

namespace Evvirel
{
    public class HierarchyObj
    {
        /// <summary>
        /// Values list the main part first when it matched, then the matching secondaries in
        /// GetSecondaries order.
        /// </summary>
        public Dictionary<Assembly, List<MO>> Assemblies { get; } = new Dictionary<Assembly, List<MO>>();

        public HierarchyObj(Assembly assembly, HashSet<int> modelIds)
        {
            Add(assembly, modelIds);
        }

        public bool IsEmpty()
        {
            return Assemblies.Count == 0;
        }

        public Dictionary<Assembly, List<MO>> GetAssemblies()
        {
            return Assemblies;
        }

        public void Add(Assembly assembly, HashSet<int> modelIds)
        {
            MO main_object = assembly.GetMainPart();
            ArrayList secondaryObjects = assembly.GetSecondaries();
            List<MO> objects = new List<MO>();

            if (main_object != null && modelIds.Contains(main_object.Identifier.ID))
            {
                modelIds.Remove(main_object.Identifier.ID);
                objects.Add(main_object);
            }

            foreach (MO mo in secondaryObjects)
                if (modelIds.Contains(mo.Identifier.ID))
                {
                    modelIds.Remove(mo.Identifier.ID);
                    objects.Add(mo);
                }

            // Dictionary.Add throws if an equal assembly key is already stored.
            if (objects.Count > 0)
                Assemblies.Add(assembly, objects);
        }
    }

}
