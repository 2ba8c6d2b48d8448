/*
 * Copies each DefaultValueAttribute value onto the matching property of an object, found through
 * TypeDescriptor, so that defaults declared as attributes become the object's starting state.
 */
using System;
using System.ComponentModel;

using amazon.lib;

namespace System
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Initialize all properties of the current object, which have defined DefaultValueAttribute
        /// </summary>
        public static void InitializePropertyDefaultValues(this object obj)
        {
            foreach (PropertyDescriptor prop in TypeDescriptor.GetProperties(obj))
            {
                var defaultValue = (DefaultValueAttribute)prop.Attributes[typeof(DefaultValueAttribute)];
                if (defaultValue != null)
                {
                    try
                    {
                        // A read-only descriptor rejects SetValue, so reflection sets the property
                        // directly; this works only if the runtime property has some setter,
                        // otherwise the exception is logged and the loop moves on.
                        if (prop.IsReadOnly)
                            obj.GetType().GetProperty(prop.Name).SetValue(obj, defaultValue.Value);
                        else
                            prop.SetValue(obj, defaultValue.Value);
                    }
                    catch(Exception e)
                    {
                        Log.Write("InitializePropertyDefaultValues: Error setting value for propName='" + prop.Name + "' (" + e.Message + ")");
                    }
                }
            }
        }
    }
}
