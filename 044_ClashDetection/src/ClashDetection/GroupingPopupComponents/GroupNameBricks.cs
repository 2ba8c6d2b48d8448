/*
 * Keeps an ordered list of bricks, each pairing an IBrick with a spawned GroupNameBrickButton, and
 * keeps the buttons in step as bricks are added, renamed, removed, filtered or reordered. GetValue
 * joins the brick names into a default caption. A click on any button is forwarded as
 * OnAddBrickByUserRequested, with the name wrapped in braces. Each button is subscribed when it is
 * added and unsubscribed when it is removed or cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.GroupingPopupComponents
{
    public class GroupNameBricks : MonoBehaviour
    {
        public interface IBrick
        {
            string GetBrickName();
        }

        /// <summary>
        /// Because this is a struct, a copy read through bricks[i] still points at the same button,
        /// so SetIsVisible works through the list; assigning Brick or Button on such a copy would
        /// not change the list entry.
        /// </summary>
        private struct BrickWrapper
        {
            public IBrick Brick;
            public GroupNameBrickButton Button;

            public BrickWrapper(IBrick brick, GroupNameBrickButton button)
            {
                Brick = brick;
                Button = button;
            }

            public void SetIsVisible(bool value)
            {
                Button.gameObject.SetActive(value);
            }
        }

        [SerializeField] private Transform brickButtonsParent;
        [SerializeField] private GroupNameBrickButton brickButtonPrefab;

        private List<BrickWrapper> bricks = new List<BrickWrapper>();

        public event Action<string> OnAddBrickByUserRequested;

        /// <summary>
        /// Each name is wrapped in braces and separated by single spaces: bricks named Level and
        /// Zone give "{Level} {Zone}", and an empty list gives an empty string.
        /// </summary>
        public string GetValue()
        {
            StringBuilder currentCaption = new StringBuilder();
            bool isFirst = true;
            foreach (var brick in bricks)
            {
                if (!isFirst)
                {
                    currentCaption.Append(" ");
                }

                currentCaption.Append("{" + brick.Brick.GetBrickName() + "}");
                isFirst = false;
            }

            return currentCaption.ToString();
        }

        /// <summary>
        /// Matches by name, not by reference, unlike the changed, removed and reorder handlers,
        /// which compare the IBrick instance.
        /// </summary>
        public bool HasBrick(IBrick brick)
        {
            string brickName = brick.GetBrickName();
            return bricks.Any((b) => b.Brick.GetBrickName() == brickName);
        }

        public void OnGroupAddedHandler(IBrick brick)
        {
            var groupButton = brickButtonPrefab.Spawn(brickButtonsParent);
            groupButton.SetCaption(brick.GetBrickName());
            groupButton.OnAddBrickToFieldRequested += Button_OnAddBrickToFieldRequested;

            bricks.Add(new BrickWrapper(brick, groupButton));
        }

        /// <summary>
        /// Only the first entry holding this exact instance is renamed; an unknown brick is
        /// ignored.
        /// </summary>
        public void OnGroupChangedHandler(IBrick brick)
        {
            for (int i = 0; i < bricks.Count; i++)
            {
                if (bricks[i].Brick == brick)
                {
                    bricks[i].Button.SetCaption(brick.GetBrickName());
                    break;
                }
            }
        }

        /// <summary>
        /// Removes only the first entry for this instance and detaches the click handler, so that
        /// button no longer forwards clicks here.
        /// </summary>
        public void OnGroupRemovedHandler(IBrick brick)
        {
            for (int i = 0; i < bricks.Count; i++)
            {
                if (bricks[i].Brick == brick)
                {
                    var wrapper = bricks[i];
                    bricks.RemoveAt(i);

                    wrapper.Button.Recycle();
                    wrapper.Button.OnAddBrickToFieldRequested -= Button_OnAddBrickToFieldRequested;
                    break;
                }
            }
        }

        public void FilterBricks(Func<IBrick, bool> passFilter)
        {
            for (int i = 0; i < bricks.Count; i++)
            {
                bricks[i].SetIsVisible(passFilter(bricks[i].Brick));
            }
        }

        /// <summary>
        /// Rebuilds the list in newOrder: each brick found is moved to sibling index i and taken
        /// out of the list, so a brick listed twice is placed only once, and unknown entries are
        /// skipped. Bricks missing from newOrder are left in the list, and Clear recycles their
        /// buttons before the ordered entries are put back.
        /// </summary>
        public void OnGroupsReorderedHandler(IBrick[] newOrder)
        {
            List<BrickWrapper> orderedBricks = new List<BrickWrapper>();
            for (int i = 0; i < newOrder.Length; i++)
            {
                for (int j = 0; j < bricks.Count; j++)
                {
                    if (bricks[j].Brick == newOrder[i])
                    {
                        bricks[j].Button.transform.SetSiblingIndex(i);
                        orderedBricks.Add(bricks[j]);
                        bricks.RemoveAt(j);
                        break;
                    }
                }
            }

            if (bricks.Count > 0)
            {
                Clear();
            }

            bricks.AddRange(orderedBricks);
        }

        public void Clear()
        {
            foreach (var brick in bricks)
            {
                brick.Button.Recycle();
                brick.Button.OnAddBrickToFieldRequested -= Button_OnAddBrickToFieldRequested;
            }

            bricks.Clear();
        }

        private void Button_OnAddBrickToFieldRequested(string value)
        {
            OnAddBrickByUserRequested?.Invoke("{" + value + "}");
        }
    }
}
