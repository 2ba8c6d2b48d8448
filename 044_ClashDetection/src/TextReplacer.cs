/*
 * Replaces a Text component on this GameObject with a ZText component in one pass of Update. It
 * copies every Text property value onto the ZText property of the same name, then removes this
 * component.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class TextReplacer : MonoBehaviour
{
    [SerializeField]
    private bool run = true;

    // Update is called once per frame
    void Update()
    {
        if (run)
        {
            // The flag is cleared before the swap so that a later Update does not repeat it.
            run = false;
            var go = gameObject;
            var text = GetComponent<Text>();
            var props = aux.TypeHelperShared.GetProperties(text);
            var values = new Dictionary<string, object>();

            foreach (var prop in props)
            {
                // Values are captured here because the Text is destroyed before the ZText exists.
                values[prop.Name] = prop.GetValue(text);
            }

            DestroyImmediate(text);

            var ztext = go.AddComponent<ZText>();
            var fail = false;

            foreach (var prop in aux.TypeHelperShared.GetProperties(ztext))
            {
                // A name with no stored value is skipped, as is a read-only property. A throwing
                // setter only sets fail, and the loop goes on.
                if (values.TryGetValue(prop.Name, out var value))
                {
                    try
                    {
                        if (!prop.CanWrite)
                        {
                            continue;
                        }
                        prop.SetValue(ztext, value);
                    }
                    catch { fail = true; }
                }
            }

            ztext.material = null;  // reset to default material

            if (fail)
            {
                // The message shows only "error: True" and does not name the failing property.
                Debug.LogError("error: " + fail);
            }

            DestroyImmediate(this);
        }
    }
}
