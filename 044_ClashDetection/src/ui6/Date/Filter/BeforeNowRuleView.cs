/*
 * Rule row for a before-now filter; TryGetRule returns a new BeforeNowRule each call.
 */
using Date.Filter;
using ui;
using UnityEngine;
using UnityEngine.UI;

namespace ui6.Date.Filter
{
    public class BeforeNowRuleView : BaseRuleView
    {
        public override IDateFilterRule TryGetRule()
        {
            return new BeforeNowRule();
        }
    }
}
