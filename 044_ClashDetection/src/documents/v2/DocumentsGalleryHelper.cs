/*
 * Extension that reports whether a document node, or any node in its subtree, meets a condition.
 * It checks the node before its children and stops at the first match.
 */
using System;
using aux;
using UnityEngine;

namespace documents.v2
{
    public static class DocumentsGalleryHelper
    {
        public static bool Any(this DocumentNode node, Func<DocumentNode, bool> condition)
        {
            // A null condition is logged and treated as a match (true).
            if (condition == null)
            {
                Debug.LogError("Condition is null");
                return true;
            }
            
            if (condition(node)) return true;
            if (node.Children.IsNullOrEmpty()) return false;
            
            foreach (DocumentNode child in node.Children)
            {
                if (child.Any(condition)) return true;
            }

            return false;
        }
    }
}
