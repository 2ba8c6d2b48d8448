/*
 * A layout element that shows one text caption; its visibility is left to the base class and the
 * layout.
 */
using UnityEngine;
using UnityEngine.UI;

namespace issueTracker
{
  public class TextLayoutElement : IconLayoutElementBase
  {
    [SerializeField] private Text caption;

    public void Refresh(string value)
    {
      caption.text = value;
    }
  }
}
