/*
 * A content control for a notification whose look can depend on its Level; it does not remove
 * itself but raises the bubbling Closing routed event, from Close or once from its template's
 * close button, so an ancestor can do the removal.
 */
using System.Windows;
using System.Windows.Controls;
using ralveto;

namespace SharedGui.CustomControls
{
  public class NotificationToast : ContentControl
  {
    public static readonly RoutedEvent ClosingEvent = EventManager.RegisterRoutedEvent
      ("Closing", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NotificationToast));

    public static readonly DependencyProperty LevelProperty = DependencyProperty.Register
      (
        "Level",
        typeof(MessageLevel),
        typeof(NotificationToast),
        new PropertyMetadata(default(MessageLevel))
      );

    static NotificationToast()
    {
      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata
        (typeof(NotificationToast), new FrameworkPropertyMetadata(typeof(NotificationToast)));
    }

    /// <summary>
    /// Raised when the toast is closing
    /// </summary>
    public event RoutedEventHandler Closing
    {
      add { AddHandler(ClosingEvent, value); }
      remove { RemoveHandler(ClosingEvent, value); }
    }

    /// <summary>
    /// Represents the level of the message
    /// </summary>
    public MessageLevel Level
    {
      get => (MessageLevel)GetValue(LevelProperty);
      set => SetValue(LevelProperty, value);
    }

    /// <summary>
    /// Request closing of the toast.
    /// </summary>
    public void Close()
    {
      var eventArgs = new RoutedEventArgs(ClosingEvent);
      RaiseEvent(eventArgs);
    }

    public override void OnApplyTemplate()
    {
      // The close button is optional: with a template lacking PART_ContentCloseIcon the toast
      // closes only when Close is called from code.
      if (GetTemplateChild("PART_ContentCloseIcon") is Button closeButton)
      {
        _closeButton = closeButton;
        _closeButton.Click += CloseButton_OnClick;
      }
    }

    private Button _closeButton;
    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
      // Unsubscribes before raising, so further clicks on the same button raise Closing no more;
      // Close can still be called directly.
      _closeButton.Click -= CloseButton_OnClick;
      Close();
    }
  }
}
