/*
 * Editor-time helper that walks a transform hierarchy for InputFields with no placeholder assigned
 * and logs each one. If a direct child named "Placeholder" has a Text component, the input is
 * reported as fixable. With autoFix on, that Text is assigned as the placeholder and counted in
 * fixablePlaceholders.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class FindEmptyPlaceholders : MonoBehaviour
{
    /// <summary>
    /// Set from the inspector or by RunNextUpdate; Update clears it on the next frame.
    /// </summary>
    [SerializeField] private bool run = false;
    [SerializeField] private bool autoFix = false;
    private int fixablePlaceholders;

    public void RunNextUpdate()
    {
        run = true;
    }

    void Start()
    {

    }

    void Update()
    {
        if (run)
        {
            run = false;
        }
    }

    void Run()
    {
    }

    /// <summary>
    /// Depth-first: each child is checked before its own children, and the transform passed in is
    /// not checked itself.
    /// </summary>
    void TraverseHierarchy(Transform t)
    {
        foreach (Transform child in t)
        {
            CheckEmptyPlaceholder(child, autoFix);
            TraverseHierarchy(child);
        }
    }

    /// <summary>
    /// Inputs that already have a placeholder produce no log at all.
    /// </summary>
    void CheckEmptyPlaceholder(Transform t, bool autoFix = false)
    {
        InputField input = t.GetComponent<InputField>();

        if (input == null) return;

        if (input.placeholder == null)
        {
            var inputName = aux.UnityHelpersShared.FullName(input);

            bool fixableFound = false;

            foreach (Transform child in input.transform)
            {
                // A child with this name but no Text is skipped and the search goes on; only the
                // first match that has a Text is used.
                if (child.name == "Placeholder")
                {
                    Text placeholderText = child.GetComponent<Text>();

                    if (placeholderText != null)
                    {
                        if (autoFix)
                        {
                            input.placeholder = placeholderText;
                            fixablePlaceholders++;

                            Debug.LogErrorFormat("Fixed empty placeholder {0}", inputName);
                        }
                        else
                        {
                            Debug.LogErrorFormat("Has possible fix for placeholder {0}", inputName);
                        }

                        fixableFound = true;
                        break;
                    }
                }
            }

            if (!fixableFound)
            {
                if (autoFix)
                    Debug.LogFormat("Could not fix empty placeholder {0}", inputName);
                else
                    Debug.LogFormat("No fix for empty placeholder {0}", inputName);
            }
        }
    }
}
