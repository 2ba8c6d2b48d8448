/*
 * Holds a clash test's ignore settings in editable form: flags for which clashes to skip,
 * search-set lists for both objects, object A and object B, and extra rules. It can be built from
 * a test rule, from a clash test's stored customization, or empty. BuildIgnoreRules turns the
 * lists and rules into ClashTestIgnoreRule entries, and ReadIgnoreRules does the reverse when
 * loading from a test. GetAllSearchSets walks every search set referenced anywhere in the data.
 */
using System.Collections.Generic;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using UnityEngine;
using ralveto.db;
using static ralveto.Project.Props5.Search;

namespace ClashDetection.IgnoreClashes
{

    public class IgnoreClashesData
    {
        public bool IgnoreBothObjectsInSameModel;
        public bool IgnoreRooms;
        public bool IgnoreAreas;
        public bool IgnoreZones;
        public bool IgnoreSpaces;

        /// <summary>
        /// These three lists map to the ABSearchSet, ASearchSet and BSearchSet rule types, in that
        /// order.
        /// </summary>
        public List<SetRef> BothObjectsSets;
        public List<SetRef> ObjectsASets;
        public List<SetRef> ObjectsBSets;
        /// <summary>
        /// Extra rules of the SameProperties, SameSet and SpecifiedSets kinds, each converted by
        /// its own BuildRule.
        /// </summary>
        public List<IgnoreClashesRuleData> Rules;

        public bool IgnoreDuplicates;

        /// <summary>
        /// Copies only the not-collide flags and starts every list empty; no ignore rules are read.
        /// </summary>
        public IgnoreClashesData(SClashesTestRule rule)
        {
            this.IgnoreBothObjectsInSameModel = rule.NotCollideInSameModel;
            this.IgnoreRooms = rule.NotCollideRooms;
            this.IgnoreSpaces = rule.NotCollideSpaces;
            this.IgnoreAreas = rule.NotCollideAreas;
            this.IgnoreZones = rule.NotCollideZones;
            this.BothObjectsSets = new List<SetRef>();
            this.ObjectsASets = new List<SetRef>();
            this.ObjectsBSets = new List<SetRef>();
            this.Rules = new List<IgnoreClashesRuleData>();
        }

        /// <summary>
        /// When the test has no revision, customization or rule, it logs an error and uses the
        /// default Hard test rule for the flags. The lists are created before ReadIgnoreRules fills
        /// them.
        /// </summary>
        public IgnoreClashesData(IClashesTest clashTest)
        {
            var customizationRule = clashTest.Revision?.Customization?.Rule;
            SClashesTestRule rule;
            if (customizationRule.HasValue)
            {
                rule = customizationRule.Value;
            }
            else
            {
                Debug.LogError($"Can't get clash test {clashTest.Name}[{clashTest.GUID}] customization");
                rule = ClashTestsManager.Instance.GetDefaultRule(TestTypeEnum.Hard);
            }

            this.IgnoreDuplicates = rule.IgnoreDublicates;
            IgnoreBothObjectsInSameModel = rule.NotCollideInSameModel;
            IgnoreRooms = rule.NotCollideRooms;
            IgnoreAreas = rule.NotCollideAreas;
            IgnoreZones = rule.NotCollideZones;
            IgnoreSpaces = rule.NotCollideSpaces;
            this.BothObjectsSets = new List<SetRef>();
            this.ObjectsASets = new List<SetRef>();
            this.ObjectsBSets = new List<SetRef>();
            this.Rules = new List<IgnoreClashesRuleData>();
            ReadIgnoreRules(clashTest);

        }

        /// <summary>
        /// Every flag stays false and every list starts empty.
        /// </summary>
        public IgnoreClashesData()
        {
            BothObjectsSets = new List<SetRef>();
            ObjectsASets = new List<SetRef>();
            ObjectsBSets = new List<SetRef>();
            Rules = new List<IgnoreClashesRuleData>();
        }

        /// <summary>
        /// Each of the three set lists yields at most one rule, and only when it is non-empty;
        /// these are followed by one rule per entry in Rules. For example, two A sets, no both or B
        /// sets and one extra rule give two results. Each built rule gets a new copy of its list,
        /// so later edits here do not change it.
        /// </summary>
        public List<ClashTestIgnoreRule> BuildIgnoreRules()
        {
            var results = new List<ClashTestIgnoreRule>();
            if (BothObjectsSets is {Count: > 0})
            {
                var bothObjRule = new ClashTestIgnoreRule
                {
                    RuleType = (int) IgnoreRuleType.ABSearchSet,
                    SearchSets = new List <SetRef> (BothObjectsSets)
                };
                results.Add(bothObjRule);
            }

            if (ObjectsASets is {Count: >0})
            {
                var ignoreObjARule = new ClashTestIgnoreRule
                {
                    RuleType = (int) IgnoreRuleType.ASearchSet,
                    SearchSets = new List<SetRef>(ObjectsASets)
                };
                results.Add(ignoreObjARule);
            }

            if (ObjectsBSets is {Count: >0})
            {
                var ignoreObjBRule = new ClashTestIgnoreRule
                {
                    RuleType = (int) IgnoreRuleType.BSearchSet,
                    SearchSets = new List<SetRef>(ObjectsBSets)
                };
                results.Add(ignoreObjBRule);
            }

            if (Rules is {Count: > 0})
            {
                foreach (var rule in Rules)
                {
                    results.Add(rule.BuildRule());
                }
            }

            return results;
        }

        /// <summary>
        /// Lazily yields the both, A and B sets in that order, then the sets of SameSet and
        /// SpecifiedSets rules. SameProperties rules are skipped. A set referenced in several
        /// places is yielded once for each place.
        /// </summary>
        public IEnumerable<SetRef> GetAllSearchSets()
        {
            if (BothObjectsSets != null)
            {
                foreach (var setRef in BothObjectsSets)
                {
                    yield return setRef;
                }
            }

            if (ObjectsASets != null)
            {
                foreach (var setRef in ObjectsASets)
                {
                    yield return setRef;
                }
            }

            if (ObjectsBSets != null)
            {
                foreach (var setRef in ObjectsBSets)
                {
                    yield return setRef;
                }
            }

            foreach (var rule in Rules)
            {
                if ((rule.Type == eRuleType.SameSet || rule.Type == eRuleType.SpecifiedSets) &&
                    rule.SearchSets != null)
                {
                    foreach (var set in rule.SearchSets)
                    {
                        yield return set;
                    }
                }
            }
        }

        private void ReadIgnoreRules(IClashesTest clashTest)
        {
            // A missing revision or customization leaves rules null, and then only Rules is
            // cleared; the three set lists keep whatever they held.
            var rules = clashTest.Revision?.Customization?.IgnoreRules;
            Rules.Clear();

            if (rules != null && rules.Count > 0)
            {
                foreach (var rule in rules)
                {
                    IgnoreRuleType ruleType = (IgnoreRuleType)rule.RuleType;
                    switch (ruleType)
                    {
                        // Each list is cleared before it is filled, so when several rules share a
                        // type, the last rule's sets win.
                        case IgnoreRuleType.ABSearchSet:
                            BothObjectsSets.Clear();
                            BothObjectsSets.AddRange(rule.SearchSets);
                            break;
                        case IgnoreRuleType.ASearchSet:
                            ObjectsASets.Clear();
                            ObjectsASets.AddRange(rule.SearchSets);
                            break;
                        case IgnoreRuleType.BSearchSet:
                            ObjectsBSets.Clear();
                            ObjectsBSets.AddRange(rule.SearchSets);
                            break;
                        // Only the condition's category, property and value type carry over;
                        // PropConditionToAttrib keeps no condition value.
                        case IgnoreRuleType.BothProperty:
                            var sameProperty = new IgnoreClashesRuleData()
                            {
                                Type = eRuleType.SameProperties,
                                Attrib = PropConditionToAttrib(rule.Condition)
                            };
                            Rules.Add(sameProperty);
                            break;
                        case IgnoreRuleType.BothSearchSet:
                            // A BothSearchSet rule with no sets is dropped; only its first set is kept.
                            if (rule.SearchSets?.Count > 0)
                            {
                                var sameSet = new IgnoreClashesRuleData()
                                {
                                    Type = eRuleType.SameSet,
                                    SearchSets = new SetRef[] {rule.SearchSets[0]}
                                };
                                Rules.Add(sameSet);
                            }

                            break;
                        // Needs at least one set on each side, keeping only the first A set and
                        // the first B set in that order; otherwise the rule is dropped. Rule types
                        // not listed here fall through the switch and are ignored.
                        case IgnoreRuleType.BothABSearchSet:
                            if (rule.SearchSets?.Count > 0)
                            {
                                if (rule.SearchSetsB?.Count > 0)
                                {
                                    var specSets = new IgnoreClashesRuleData()
                                    {
                                        Type = eRuleType.SpecifiedSets,
                                        SearchSets = new SetRef[] {rule.SearchSets[0], rule.SearchSetsB[0]}
                                    };
                                    Rules.Add(specSets);
                                }
                            }

                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Internal names go to name and category_name, display values go to display_name and
        /// category_display_name, and the condition value's Type is cast to int.
        /// </summary>
        private AttribBase PropConditionToAttrib(PropertyCondition propCondition)
        {
            AttribBase attr = new AttribBase()
            {
                name = propCondition.Property.Internal,
                display_name = propCondition.Property.Value,
                category_name = propCondition.Category.Internal,
                category_display_name = propCondition.Category.Value,
                value_type = (int)propCondition.Value.Type
            };
            return attr;
        }
    }
}
