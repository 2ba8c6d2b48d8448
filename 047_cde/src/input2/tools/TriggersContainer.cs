/*
 * Groups named triggers into a consumer that is always active. Consume hands the triggers to
 * Strategy.Consume, and Fill logs the name, then the triggers through UIHelperShared.Fill.
 */
using System.Collections.Generic;
using UnityEngine;

namespace input2.tools
{

    public class TriggersContainer : IToggleConsumer
    {
        private string name;
        private IEnumerable<TriggerData> triggers;

        public bool IsActive => true;

        public TriggersContainer(string name, IEnumerable<TriggerData> triggers)
        {
            this.name = name;
            this.triggers = triggers;
        }

        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {
            log.Add(name);

            // An empty name gives hasName false, and the name line is still added above.
            bool hasName = name != string.Empty;
            UIHelperShared.Fill(log, triggers, hasName);
        }
    }
}
