/*
 * Shows the sprite that matches an issue type and hides the image for None.
 */
using UnityEngine;
using UnityEngine.UI;

namespace issueTracker
{
  public class IssueTypeIcon : MonoBehaviour
  {
    public enum Type
    {
      None,
      Type_3D,
      Type_2D,
      Type_Clash,
      Type_BCF
    }

    [SerializeField] private Image icon;

    [SerializeField] private Sprite sprite3d;
    [SerializeField] private Sprite sprite2d;
    [SerializeField] private Sprite spriteClash;
    [SerializeField] private Sprite spriteBcf;

    public void SetType(Type type)
    {
      if (type == Type.None)
      {
        // For None the image is hidden and its sprite is left as it was.
        icon.gameObject.SetActive(false);
        return;
      }

      icon.gameObject.SetActive(true);
      icon.sprite = GetSpriteByType(type);
    }

    private Sprite GetSpriteByType(Type type)
    {
      switch (type)
      {
        case Type.Type_3D: return sprite3d;
        case Type.Type_2D: return sprite2d;
        case Type.Type_Clash: return spriteClash;
        case Type.Type_BCF: return spriteBcf;
        // Values not listed here log an error and fall back to the 3D sprite.
        default:
          Debug.LogError("Unhandled type " + type.ToString());
          return sprite3d;
      }
    }
  }
}
