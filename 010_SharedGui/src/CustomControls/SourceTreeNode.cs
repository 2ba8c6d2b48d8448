using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using SharedGui.Data;
using ralveto;

namespace SharedGui.CustomControls;

/// <summary>
/// Tree node control whose look is chosen by NodeType and MessageLevel in its default style.
/// Removal is raised through RemoveCommand from either remove border in the template.
/// </summary>
public class SourceTreeNode : Control
{
    #region DependencyProperties

    /// <summary>
    /// Indicates if a child node can be removed and a reference to the method
    /// that should be executed if removal is requested.
    /// </summary>
    public static readonly DependencyProperty RemoveCommandProperty =
        DependencyProperty.Register(nameof(RemoveCommand), typeof(ICommand), typeof(SourceTreeNode), new PropertyMetadata(default));

    /// <summary>
    /// Provides an icon <see cref="Path"/> that should be displayed next to
    /// the content of the node. <see langword="null"/> value means no icon.
    /// </summary>
    public static readonly DependencyProperty IconShapeProperty =
        DependencyProperty.Register(nameof(IconShape), typeof(Path), typeof(SourceTreeNode), new PropertyMetadata(default));

    /// <summary>
    /// Provides a title <see cref="string"/> that should be displayed in bold text.
    /// <see langword="null"/> value means no title.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(SourceTreeNode), new PropertyMetadata(default));

    /// <summary>
    /// Provides a message <see cref="string"/> that should be displayed in normal text.
    /// <see langword="null"/> value means no message.
    /// </summary>
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(SourceTreeNode), new PropertyMetadata(default));

    /// <summary>
    /// Provides a message level <see cref="MessageLevel"/> that defines
    /// styling and format for node's message content.
    /// </summary>
    public static readonly DependencyProperty MessageLevelProperty =
        DependencyProperty.Register(nameof(MessageLevel), typeof(MessageLevel), typeof(SourceTreeNode), new PropertyMetadata(MessageLevel.Info));

    /// <summary>
    /// Provides a node type <see cref="TreeNodeType"/> that defines
    /// styling and format for node.
    /// </summary>
    public static readonly DependencyProperty NodeTypeProperty =
        DependencyProperty.Register(nameof(NodeType), typeof(TreeNodeType), typeof(SourceTreeNode), new PropertyMetadata(TreeNodeType.Child));

    /// <summary>
    /// Read-only flag exposed for the template to bind to. This class never reads it.
    /// </summary>
    public static readonly DependencyProperty IsReadOnlyProperty =
        DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(SourceTreeNode), new PropertyMetadata(false));

    #endregion

    #region Members

    public ICommand RemoveCommand
    {
        get => (ICommand)GetValue(RemoveCommandProperty);
        set => SetValue(RemoveCommandProperty, value);
    }

    public Path IconShape
    {
        get => (Path)GetValue(IconShapeProperty);
        set => SetValue(IconShapeProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public MessageLevel MessageLevel
    {
        get => (MessageLevel)GetValue(MessageLevelProperty);
        set => SetValue(MessageLevelProperty, value);
    }

    public TreeNodeType NodeType
    {
        get => (TreeNodeType)GetValue(NodeTypeProperty);
        set => SetValue(NodeTypeProperty, value);
    }

    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Points the default style key at this type so the theme style for SourceTreeNode is applied
    /// instead of the plain Control style.
    /// </summary>
    static SourceTreeNode()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SourceTreeNode), new FrameworkPropertyMetadata(typeof(SourceTreeNode)));
    }

    #endregion

    #region Overrides

    /// <summary>
    /// Provides handling of the parent and child item remove icon
    /// borders' mouse left button press.
    /// </summary>
    public override void OnApplyTemplate()
    {
        // Both remove borders are optional template parts. A template that lacks one simply gets
        // no remove action for that kind of node.
        if (GetTemplateChild("PART_ChildItemRemoveIconBorder") is UIElement childRemoveIconBorder)
            childRemoveIconBorder.MouseLeftButtonUp += RemoveIcon_OnMouseLeftButtonUp;

        if (GetTemplateChild("PART_ParentItemRemoveIconBorder") is UIElement parentRemoveIconBorder)
            parentRemoveIconBorder.MouseLeftButtonUp += RemoveIcon_OnMouseLeftButtonUp;

        // If a new template is applied, handlers are attached to that template's parts, and the
        // old parts keep their own handlers.
        base.OnApplyTemplate();
    }

    #endregion

    #region CommandsHandling

    /// <summary>
    /// The node's DataContext is passed as the command parameter, so the command receives the bound
    /// item to remove. With no command set, a click does nothing.
    /// </summary>
    private void RemoveIcon_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        RemoveCommand?.Execute(DataContext);
    }

    #endregion
}
