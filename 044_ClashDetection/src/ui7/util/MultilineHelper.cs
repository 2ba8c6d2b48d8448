/*
 * Declares three attributes that each carry one Text string. Two derive from Unity's
 * PropertyAttribute, so a property drawer can pick them up, and one is a plain System.Attribute.
 */
using System;
using UnityEngine;

namespace ui7.util
{
    /// <summary>
    /// Limited to fields; a field may carry several of these, and subclasses inherit the attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
    public class AfterTextAttrib : PropertyAttribute
    {
        public string Text;
        public AfterTextAttrib(string text) => Text = text;
    }

    public class HasHelperAttribute : System.Attribute
    {
        public string Text;
        public HasHelperAttribute(string text) => Text = text;
    }

    public class PropHasHelperAttribute : PropertyAttribute
    {
        public string Text;
        public PropHasHelperAttribute(string text) => Text = text;
    }
}
