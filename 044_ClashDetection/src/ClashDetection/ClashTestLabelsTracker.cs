/*
 * Collects the distinct tags seen across clash tests, in the order each was first met: the hash
 * set rejects repeats while the list keeps order for AllLabels.
 */
using System.Collections.Generic;
using ClashDetection.TestPanel;
using static Evvirel.Clashes.ClashesAPI;

namespace ClashDetection
{
    public class ClashTestLabelsTracker
    {
        public IReadOnlyCollection<string> AllLabels => labelsList;

        private HashSet<string> labelsSet = new();
        private List<string> labelsList = new();

        public void UpdateFrom(ClashTestDataWrapper? clashTest)
        {
            UpdateFrom(clashTest?.Data);
        }
        
        public void UpdateFrom(IClashesTest? rawClashTest)
        {
            // A null test, or one without tags, leaves the labels unchanged.
            if (rawClashTest?.Tags is { } tags)
            {
                foreach (string tag in tags)
                {
                    if (labelsSet.Add(tag))
                    {
                        labelsList.Add(tag);
                    }
                }
            }
        }

        public void Clear()
        {
            labelsSet.Clear();
            labelsList.Clear();
        }
    }
}
