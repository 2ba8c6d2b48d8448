/*
 * Displays one message attachment row with a name label, a delete button and an edit button. Init
 * stores the attachment and picks the label, and the buttons only raise parameterless events, so
 * the owner must know which row it subscribed to. Dispose releases the attachment and clears the
 * reference, so attachEnvelope is null afterwards.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using issue;

public class MarkerMessageAttach6 : MonoBehaviour
{
    [SerializeField]
    private Text label;

    [SerializeField]
    private Button deleteButton;

    [SerializeField]
    private Button editButton;

    public Attach attachEnvelope { get; private set; }

    public event Action deleteClicked;
    public event Action editClicked;

    public void Init(Attach attachEnvelope)
    {
        this.attachEnvelope = attachEnvelope;

        // CDE attachments take their label from CdeData.name; every other type uses the attached
        // file's Filename.
        if (attachEnvelope.type == eAttachType.CDE)
        {
            SetText(attachEnvelope.CdeData.name);
        }
        else
        {
            SetText(attachEnvelope.attach.Filename);
        }
    }

    private void Awake()
    {
        deleteButton.onClick.AddListener(OnDeleteClicked);
        editButton.onClick.AddListener(OnEditClicked);
    }

    private void OnDeleteClicked()
    {
        deleteClicked?.Invoke();
    }

    private void OnEditClicked()
    {
        editClicked?.Invoke();
    }

    private void SetText(string text)
    {
        label.text = text;
    }

    /// <summary>
    /// Disposing the envelope and then dropping the reference means a second call would hit a null
    /// attachEnvelope.
    /// </summary>
    public void Dispose()
    {
        attachEnvelope.Dispose();
        attachEnvelope = null;
    }

    /// <summary>
    /// Hides the edit button outright rather than making it non-interactable.
    /// </summary>
    public void DisableEditButton()
    {
        editButton.gameObject.SetActive(false);
    }
}
