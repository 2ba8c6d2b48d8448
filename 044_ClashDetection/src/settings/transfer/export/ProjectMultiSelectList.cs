/*
 * Multi-select toggle list of projects that also takes input, with Return bound to its OK button.
 * The owning picker forwards Consume only while the list is expanded and logs its trigger through
 * Fill.
 */
using System.Collections.Generic;
using UnityEngine;

namespace settings.transfer.export
{
    public class ProjectMultiSelectList: MultiSelectToggleList5<ProjectWrapper>, input2.IConsumer
    {
        private List<input2.TriggerData> triggers;

        protected override void Awake()
        {
            base.Awake();

            triggers = new List<input2.TriggerData>()
            {
                okBtn.Generate(
					new input2.HotKeyConfig(KeyCode.Return)
				),
            };
        }

		public void Consume(input2.IReusableData inputData)
		{
            input2.Strategy.Consume(inputData, triggers);
		}

		public void Fill(input2.Input2Log log)
		{
            log.Fill(triggers, true);
		}
	}
}
