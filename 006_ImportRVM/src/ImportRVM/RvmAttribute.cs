/*
 * A node in a parsed attribute-file tree, built from a line already split into words. Its
 * properties map a key to the rest of its line, and lookups search only direct children.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ImportRVM
{
    internal class RvmAttribute
    {
        public string Name { get; private set; }
        public RvmAttributeType AttributeType { get; private set; }
        private List<RvmAttribute> Children { get; set; }
        public Dictionary<string, string> Properties { get; private set; } 
        public RvmAttribute Parent { get; private set; }

        public RvmAttribute(string[] words, RvmAttribute parent)
        {
            Parent = parent;
            // Needs at least two words. {"x","BRANCH","b1"} gives a branch named "b1", while
            // {"x","y"} gives an Other node named "y".
            if (words.Length > 2 && words[1] == "BRANCH")
            {
                AttributeType = RvmAttributeType.Branch;
                Name = words[2];
            }
            else
            {
                AttributeType = RvmAttributeType.Other;
                Name = words[1];
            }
            Children = new List<RvmAttribute>();
            Properties = new Dictionary<string, string>();
        }

        public void AddAttribute(RvmAttribute attribute)
        {
            Children.Add(attribute);
        }

        public void AddProperties(string[] props)
        {
            // The first word is the key and the rest is joined with single spaces, so
            // {"K","a","b"} stores "a b". Single-word input and repeated keys are ignored, and the
            // first value kept.
            if(props.Length > 1 && !Properties.ContainsKey(props[0]))
                Properties.Add(props[0], String.Join(" ", props, 1, props.Length - 1));
        }

        /// <summary>
        /// Returns the first direct child that is a branch with that name, or null.
        /// </summary>
        public RvmAttribute GetBranchByName(string branchName)
        {
            List<RvmAttribute> branch = Children.Where(c => c.AttributeType == RvmAttributeType.Branch && c.Name == branchName).ToList();
            return branch.Count > 0 ? branch[0] : null;
        }

        /// <summary>
        /// Get the nth child with that name.
        /// Note: numbering assumes starting with 1 instead of 0 like arrays for ease of use.
        /// </summary>
        public RvmAttribute GetChildwithNumber(string childName, int number)
        {
            // Shifts to a zero-based index, so 2 returns the second match; a number past the match
            // count returns null.
            number--;
            var allWithSameName = Children.Where(c => c.Name == childName);
            if (allWithSameName.Count() > number)
                return allWithSameName.ElementAt(number);
            return null;
        }

        /// <summary>
        /// Returns the first direct child of any type with that name, or null; null children are
        /// skipped.
        /// </summary>
        public RvmAttribute GetChildrenAttributeWithName(string attName)
        {
            foreach (RvmAttribute att in Children)
            {
                if (att?.Name == attName)
                    return att;
            }
            return null;
        }
    }

    internal enum RvmAttributeType
    {
        Branch,
        Other,
    }
}
