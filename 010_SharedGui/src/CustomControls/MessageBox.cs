/*
 * Holds a message's display values as dependency properties: level, transparency flag, title,
 * optional timestamp, and a command and content for each of a proceed and a cancel button. The
 * control has no logic of its own and never executes either command. The static constructor makes
 * WPF look up a default style keyed on this type, so layout and any use of these values come from
 * that style's template.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ralveto;

namespace SharedGui.CustomControls;

/// <summary>
/// The CustomControl to display boxes with messages
/// </summary>
public class MessageBox : ContentControl
{
    /// <summary>
    /// Each property starts at its type's default: the zero value of MessageLevel, false, and null
    /// for the title, timestamp, both commands and both button contents.
    /// </summary>
    public static readonly DependencyProperty LevelProperty = DependencyProperty.Register(
        "Level", typeof(MessageLevel), typeof(MessageBox), new PropertyMetadata(default(MessageLevel)));
    public static readonly DependencyProperty IsTransparentProperty = DependencyProperty.Register(
        "IsTransparent", typeof(bool), typeof(MessageBox), new PropertyMetadata(default(bool)));
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        "Title", typeof(string), typeof(MessageBox), new PropertyMetadata(default(string)));
    /// <summary>
    /// Nullable, so a message can carry no time at all; null is also the default.
    /// </summary>
    public static readonly DependencyProperty TimestampProperty = DependencyProperty.Register(
        "Timestamp", typeof(DateTime?), typeof(MessageBox), new PropertyMetadata(default(DateTime?)));

    public static readonly DependencyProperty ProceedCommandProperty = DependencyProperty.Register(
        "ProceedCommand", typeof(ICommand), typeof(MessageBox), new PropertyMetadata(default(ICommand)));
    public static readonly DependencyProperty ProceedButtonContentProperty = DependencyProperty.Register(
        "ProceedButtonContent", typeof(object), typeof(MessageBox), new PropertyMetadata(default(object)));
    
    public static readonly DependencyProperty CancelCommandProperty = DependencyProperty.Register(
        "CancelCommand", typeof(ICommand), typeof(MessageBox), new PropertyMetadata(default(ICommand)));
    public static readonly DependencyProperty CancelButtonContentProperty = DependencyProperty.Register(
        "CancelButtonContent", typeof(object), typeof(MessageBox), new PropertyMetadata(default(object)));

    static MessageBox()
    {
        // Without this override the control would inherit ContentControl's default style and show
        // none of the values below.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(MessageBox), new FrameworkPropertyMetadata(typeof(MessageBox)));
    }
    
    /// <summary>
    /// These wrappers only forward to GetValue and SetValue. WPF bindings, styles and XAML set the
    /// dependency property directly and skip them, so logic added to a setter would not run in
    /// those cases.
    /// </summary>
    public MessageLevel Level
    {
        get => (MessageLevel)GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }
    
    public bool IsTransparent
    {
        get => (bool)GetValue(IsTransparentProperty);
        set => SetValue(IsTransparentProperty, value);
    }
    
    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
    
    public DateTime? Timestamp
    {
        get => (DateTime?)GetValue(TimestampProperty);
        set => SetValue(TimestampProperty, value);
    }
    
    /// <summary>
    /// The command and its button content are separate properties, so a template can label the
    /// button independently of what the command does.
    /// </summary>
    public ICommand ProceedCommand
    {
        get => (ICommand)GetValue(ProceedCommandProperty);
        set => SetValue(ProceedCommandProperty, value);
    }
    
    public object ProceedButtonContent
    {
        get => GetValue(ProceedButtonContentProperty);
        set => SetValue(ProceedButtonContentProperty, value);
    }
    
    public ICommand CancelCommand
    {
        get => (ICommand)GetValue(CancelCommandProperty);
        set => SetValue(CancelCommandProperty, value);
    }
    
    public object CancelButtonContent
    {
        get => GetValue(CancelButtonContentProperty);
        set => SetValue(CancelButtonContentProperty, value);
    }
}
