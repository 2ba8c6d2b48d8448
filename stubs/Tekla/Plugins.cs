// Stand-in for Tekla.Structures.Plugins (Tekla Open API): the plug-in base class and attributes. Tekla
// shows the form named by PluginUserInterface through DefineInput, then calls Run with the input.
using System;
using System.Collections.Generic;

namespace Tekla.Structures.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public string Name { get; }
        public PluginAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginUserInterfaceAttribute : Attribute
    {
        public string Description { get; }
        public PluginUserInterfaceAttribute(string description) { Description = description; }
    }

    public abstract class PluginBase
    {
        public class InputDefinition
        {
            public object Input { get; }
            public InputDefinition(object input) { Input = input; }
        }
        public abstract List<InputDefinition> DefineInput();
        public abstract bool Run(List<InputDefinition> input);
    }
}
