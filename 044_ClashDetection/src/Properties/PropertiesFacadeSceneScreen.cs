/*
 * After the base setup, stretches the facade's RectTransform to fill its parent exactly, with a
 * centered pivot and zero offsets.
 */
using UnityEngine;

namespace Properties {
  public class PropertiesFacadeSceneScreen : PropertiesFacade {

    protected override void Awake() {
      base.Awake();
      RectTransform rectTransform = transform as RectTransform;
      rectTransform.pivot = new Vector2(0.5f, 0.5f);
      rectTransform.anchorMin = Vector2.zero;
      rectTransform.anchorMax = Vector2.one;
      rectTransform.offsetMin = Vector2.zero;
      rectTransform.offsetMax = Vector2.zero;
    }

  }
}
