/*
 * Copies one style's setters, triggers and resources into another, including those it inherits
 * through BasedOn.
 */
using System;
using System.Windows;

namespace SharedGui.Extensions
{
    public static class StyleExtensions
    {
        public static void Merge(this Style masterStyle, Style slaveStyle)
        {
            if (masterStyle == null)
            {
                throw new ArgumentNullException(nameof(masterStyle), "No master style was provided");
            }

            if (slaveStyle == null)
            {
                throw new ArgumentNullException(nameof(slaveStyle), "No slave style was provided");
            }

            // The target type is narrowed to the slave's when the slave targets the same or a
            // derived type; otherwise the master keeps its own.
            if (masterStyle.TargetType.IsAssignableFrom(slaveStyle.TargetType))
            {
                masterStyle.TargetType = slaveStyle.TargetType;
            }

            // The base chain is merged first, so its setters are added before the slave's own and
            // the slave's setters follow them.
            if (slaveStyle.BasedOn != null)
            {
                Merge(masterStyle, slaveStyle.BasedOn);
            }

            foreach (SetterBase setter in slaveStyle.Setters)
            {
                masterStyle.Setters.Add(setter);
            }

            foreach (TriggerBase trigger in slaveStyle.Triggers)
            {
                masterStyle.Triggers.Add(trigger);
            }

            // Resources are copied by key, replacing any the master already has.
            foreach (object key in slaveStyle.Resources.Keys)
            {
                masterStyle.Resources[key] = slaveStyle.Resources[key];
            }
        }
    }
}
