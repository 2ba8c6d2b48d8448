/*
 * Announces a saved viewpoint. Setting Node puts the node title into the formatted label text and
 * stores the title in Value for equality checks. A click on either element resets the viewpoint
 * tree, clears the scene-change filter, opens the viewpoints panel, expands the tree to the node
 * and raises actionClicked.
 */
using aux;
using documents;
using ui.common;
using ui.screens;
using ui6.windows;
using UnityEngine;
using System;
using ui.text;


public class NewViewPointNotification : BaseNotification
{
    [SerializeField] private TextControl textLabel;
    [SerializeField] private TextControl secondTextLabel;
    [SerializeField] private Element goToViewpoint;
    [SerializeField] private Element wholeElem;

    public event Action actionClicked = () => { };
    
    private DocumentNode _node;

    private void Awake()
    {
        goToViewpoint.clickCallback += HandleClickCallback;
        wholeElem.clickCallback += HandleClickCallback;
        Type = NotificationType.ViewPoints;
    }

    private void SetText(string name)
    {
        textLabel.Value = string.Format(UserText.ViewPointSaved, name);
        Value = name;
    }

    public DocumentNode Node
    {
        get { return _node; }
        set
        {
            // Assigning the same node again does nothing; a null node shows an empty title.
            if (_node == value)
                return;

            _node = value;
            SetText(_node != null ? _node.Title : string.Empty);
        }
    }


    private void HandleClickCallback()
    {
        // The controller is reset before the panel opens and the tree is expanded, so the
        // expansion starts from a reset tree.
        ViewpointTreeView.Instance.Controller.ResetController();
        Scene.vimRoot.ViewpointsManager.SceneChangeTypeFilter = SceneChangeTypeEnum.None;
        LSingleton<SceneScreenLogic>.Instance.OpenViewpoints();
        ViewpointTreeView.Instance.Controller.ExpandTreeToNode(Node);
        actionClicked();
    }
}
