// Written from its callers: the search field (input + clear button) the v5 lists filter by.
using System;
using UnityEngine;
using UnityEngine.UI;

public class SimpleFilterViewImpl5 : MonoBehaviour, IFilterView
{
    [SerializeField]
    private InputField inputField;

    [SerializeField]
    private Button clearButton;

    public event Action OnFilterValueChanged;
    public event Action OnFilterValueCleared;

    public string Value
    {
        get => inputField.text;
        set => inputField.text = value;
    }

    public bool IsNullOrEmpty => string.IsNullOrEmpty(Value);

    public bool IsFocused => inputField.isFocused;

    public void ActivateInputField()
    {
        inputField.ActivateInputField();
    }

    public void SelectInputField()
    {
        inputField.Select();
        inputField.ActivateInputField();
    }

    public void Clear()
    {
        inputField.text = string.Empty;
        OnFilterValueCleared?.Invoke();
    }

    private void Start()
    {
        inputField.onValueChanged.AddListener(HandleInputValueChanged);
        if (clearButton != null)
        {
            clearButton.onClick.AddListener(Clear);
        }
    }

    private void HandleInputValueChanged(string value)
    {
        if (clearButton != null)
        {
            clearButton.interactable = !string.IsNullOrEmpty(value);
        }
        OnFilterValueChanged?.Invoke();
    }
}
