/*
 * Provides a fixed-width modal window whose proceed and cancel commands close it and record the
 * outcome in Result, plus static helpers that build a preset dialog for an error, warning, info,
 * plain message or loading state. The constructor wraps whichever commands it is given (or no-op
 * ones) with Executing handlers that call SetResultAndClose, unless KeepingDialog is set. The
 * helpers fill in title, content, level and button layout through object initializers, show the
 * window with ShowDialogWithOverlay, and map a null outcome to false. Content assigned through
 * InnerContent is normalized by GetContent, and OnApplyTemplate wires optional minimize and close
 * buttons found in the template.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Shell;
using SharedGui.Extensions;
using ralveto;
using static ralveto.Utils;
using vim.AppOp;
using Button = System.Windows.Controls.Button;
using Control = System.Windows.Controls.Control;
using TextBlock = System.Windows.Controls.TextBlock;


namespace SharedGui.CustomControls;

public class ModalDialog : Window
{
    #region CLR Properties
    
    /// <summary>
    /// Only SetResultAndClose assigns this. It stays null when the window closes any other way,
    /// such as the template's close button or the loader's cancellation path.
    /// </summary>
    public new bool? Result { get; private set; }
    public bool IsHelpDialog { get; init; }
    /// <summary>
    /// When true, executing either command leaves the window open and Result null. Because it is
    /// init-only, it is set after the constructor has attached its handlers; that works because the
    /// handlers read it only when a command executes.
    /// </summary>
    public bool KeepingDialog { get; init; }

    #endregion

    #region Dependency Properties

    public static readonly DependencyProperty ProceedCommandProperty =
        DependencyProperty.Register("ProceedCommand", typeof(Commands.Command), typeof(ModalDialog), new PropertyMetadata(default(Commands.Command)));

    /// <summary>
    /// The constructor subscribes to this command's Executing event. A command assigned later
    /// through this setter therefore lacks the close-on-execute handler.
    /// </summary>
    public Commands.Command ProceedCommand
    {
        get => (Commands.Command)GetValue(ProceedCommandProperty);
        set => SetValue(ProceedCommandProperty, value);
    }

    public static readonly DependencyProperty CancelCommandProperty =
        DependencyProperty.Register("CancelCommand", typeof(Commands.Command), typeof(ModalDialog), new PropertyMetadata(default(Commands.Command)));

    public Commands.Command CancelCommand
    {
        get => (Commands.Command)GetValue(CancelCommandProperty);
        set => SetValue(CancelCommandProperty, value);
    }

    public static readonly DependencyProperty MessageLevelProperty =
        DependencyProperty.Register("MessageLevel", typeof(MessageLevel), typeof(ModalDialog), new PropertyMetadata(default(MessageLevel)));

    public MessageLevel MessageLevel
    {
        get => (MessageLevel)GetValue(MessageLevelProperty);
        set => SetValue(MessageLevelProperty, value);
    }

    public static readonly DependencyProperty InnerContentProperty =
        DependencyProperty.Register("InnerContent", typeof(object), typeof(ModalDialog), new PropertyMetadata(default(object)));

    public object InnerContent
    {
        get => GetValue(InnerContentProperty);
        // Only this CLR setter runs GetContent. A value set through bindings, styles or SetValue
        // on InnerContentProperty is stored unconverted.
        set => SetValue(InnerContentProperty, GetContent(value));
    }

    public static readonly DependencyProperty ProceedButtonContentProperty =
        DependencyProperty.Register("ProceedButtonContent", typeof(object), typeof(ModalDialog), new PropertyMetadata(default(object)));

    public object ProceedButtonContent
    {
        get => GetValue(ProceedButtonContentProperty);
        set => SetValue(ProceedButtonContentProperty, value);
    }

    /// <summary>
    /// Both button-enabled flags default to true, unlike most properties here, which use their
    /// type's default.
    /// </summary>
    public static readonly DependencyProperty ProceedButtonEnabledProperty =
        DependencyProperty.Register("ProceedButtonEnabled", typeof(bool), typeof(ModalDialog), new PropertyMetadata(true));

    public bool ProceedButtonEnabled
    {
        get => (bool)GetValue(ProceedButtonEnabledProperty);
        set => SetValue(ProceedButtonEnabledProperty, value);
    }

    public static readonly DependencyProperty CancelButtonContentProperty =
        DependencyProperty.Register("CancelButtonContent", typeof(object), typeof(ModalDialog), new PropertyMetadata(default(object)));

    public object CancelButtonContent
    {
        get => GetValue(CancelButtonContentProperty);
        // Init-only, so besides the constructor's localized default it can be changed only in an
        // object initializer.
        init => SetValue(CancelButtonContentProperty, value);
    }

    public static readonly DependencyProperty CancelButtonEnabledProperty =
        DependencyProperty.Register("CancelButtonEnabled", typeof(bool), typeof(ModalDialog), new PropertyMetadata(true));

    public bool CancelButtonEnabled
    {
        get => (bool)GetValue(CancelButtonEnabledProperty);
        set => SetValue(CancelButtonEnabledProperty, value);
    }

    public static readonly DependencyProperty TopBarPaddingProperty =
        DependencyProperty.Register("TopBarPadding", typeof(Thickness), typeof(ModalDialog), new PropertyMetadata(default(Thickness)));

    public Thickness TopBarPadding
    {
        get => (Thickness)GetValue(TopBarPaddingProperty);
        set => SetValue(TopBarPaddingProperty, value);
    }

    public static readonly DependencyProperty TitleFontWeightProperty =
        DependencyProperty.Register("TitleFontWeight", typeof(FontWeight), typeof(ModalDialog), new PropertyMetadata(FontWeights.Regular));

    public FontWeight TitleFontWeight
    {
        get => (FontWeight)GetValue(TitleFontWeightProperty);
        set => SetValue(TitleFontWeightProperty, value);
    }
    
    public static readonly DependencyProperty CanMinimizeProperty =
        DependencyProperty.Register("CanMinimize", typeof(bool), typeof(ModalDialog), new PropertyMetadata(false));

    /// <summary>
    /// Use this property to hide or show the minimize system button in the title bar
    /// </summary>
    public bool CanMinimize
    {
        get => (bool)GetValue(CanMinimizeProperty);
        set => SetValue(CanMinimizeProperty, value);
    }
    
    /// <summary>
    /// Defaults to false.
    /// </summary>
    public static readonly DependencyProperty CanCloseProperty = DependencyProperty.Register(
        "CanClose", typeof(bool), typeof(ModalDialog), new PropertyMetadata(false));
    
    /// <summary>
    /// Use this property to hide or show the close system button in the title bar
    /// </summary>
    public bool CanClose
    {
        get => (bool)GetValue(CanCloseProperty);
        set => SetValue(CanCloseProperty, value);
    }

    public static readonly DependencyProperty ButtonsTypeProperty = DependencyProperty.Register(
        "ButtonsType", typeof(ModalDialogButtons), typeof(ModalDialog), new PropertyMetadata(ModalDialogButtons.Regular));

    public ModalDialogButtons ButtonsType
    {
        get => (ModalDialogButtons)GetValue(ButtonsTypeProperty);
        set => SetValue(ButtonsTypeProperty, value);
    }

    public static readonly DependencyProperty HorizontalScrollBarVisibilityProperty = DependencyProperty.Register(
        "HorizontalScrollBarVisibility", typeof(ScrollBarVisibility), typeof(ModalDialog), new PropertyMetadata(default(ScrollBarVisibility)));

    public ScrollBarVisibility HorizontalScrollBarVisibility
    {
        get => (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty);
        set => SetValue(HorizontalScrollBarVisibilityProperty, value);
    }

    public static readonly DependencyProperty VerticalScrollBarVisibilityProperty = DependencyProperty.Register(
        "VerticalScrollBarVisibility", typeof(ScrollBarVisibility), typeof(ModalDialog), new PropertyMetadata(ScrollBarVisibility.Auto));

    public ScrollBarVisibility VerticalScrollBarVisibility
    {
        get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty);
        set => SetValue(VerticalScrollBarVisibilityProperty, value);
    }
    
    static ModalDialog()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ModalDialog), new FrameworkPropertyMetadata(typeof(ModalDialog)));
    }

    #endregion  

    /// <summary>
    /// A null argument is replaced by a no-op command, so both Executing handlers always have a
    /// command to attach to and the dialog still closes with a result when the caller supplies no
    /// action.
    /// </summary>
    public ModalDialog(Commands.Command proceed = null, Commands.Command cancel = null)
    {
        ProceedCommand = proceed ?? new Commands.Command(static _ => {});
        ProceedCommand.Executing += (_, _) =>
        {
            if(!KeepingDialog)
                SetResultAndClose(true);
        };

        CancelCommand = cancel ?? new Commands.Command(static _ => {});
        CancelCommand.Executing += (_, _) =>
        {
            if (!KeepingDialog)
                SetResultAndClose(false);
        };
        
        ProceedButtonContent = PellaTia.Resources.Ok;
        CancelButtonContent = PellaTia.Resources.Cancel;
        
        // The width is fixed at 500. SizeToContent.Height lets the height follow the content up to
        // 700, and NoResize stops the user from changing either dimension.
        Width = 500;
        MaxHeight = 700;
        
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Height;

        // The dialog is centered on the main window only when that window is loaded. WPF rejects a
        // window as its own Owner and rejects an Owner that has never been shown, so Owner is left
        // null when this is the main window or the main window is not loaded.
        WindowStartupLocation = Application.Current.MainWindow?.IsLoaded == true
            ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        Owner = Equals(this, Application.Current.MainWindow) || Application.Current.MainWindow?.IsLoaded != true
            ? null : Application.Current.MainWindow;
        
        // FindResource throws if no resource has this key. The explicit Style set here takes
        // precedence over the type-keyed default style.
        Style = FindResource("ModalDialogStyle") as Style;
    }
    
    #region Static Methods

    /// <summary>
    /// Returns true only when the shown dialog yields true; a false or null outcome becomes false.
    /// With viewLogs, the proceed button becomes an open-logs action with its own label, and the
    /// cancel button is kept so the user can still dismiss. Otherwise the cancel button appears
    /// only when cancelButtonVisibility is true.
    /// </summary>
    public static bool ShowError(string title, object content = null, bool viewLogs = false, bool showInTaskbar = false, bool forceActivate = true, bool cancelButtonVisibility = false)
    {
        Commands.Command viewLogsAction = new Commands.Command(static _ =>
        {
            // For example, a working folder of C:\Work gives C:\Work\.logs. The path is quoted so
            // Explorer receives it as one argument even when it contains spaces.
            string logsPath = Path.Combine(GlobalConfig.WorkingFolder, ".logs");
            System.Diagnostics.Process.Start("explorer.exe", $"\"{logsPath}\"");
        });
        
        var modal = new ModalDialog(viewLogs ? viewLogsAction : null)
        {
            Title = title,
            InnerContent = content ?? string.Empty,
            MessageLevel = MessageLevel.Error,
            ButtonsType = viewLogs || cancelButtonVisibility ? ModalDialogButtons.Regular : ModalDialogButtons.SingleProceed,
            ProceedButtonContent = viewLogs ? PellaTia.Resources.Scheduler_TaskRun_ViewLogsButton : PellaTia.Resources.Ok
        };

        // The taskbar error state is set only when the dialog is both shown in the taskbar and
        // force-activated; otherwise TaskbarItemInfo stays unset.
        if (showInTaskbar && forceActivate)
        {
            modal.TaskbarItemInfo = new TaskbarItemInfo
            {
                ProgressState = TaskbarItemProgressState.Error
            };
        }

        return modal.ShowDialogWithOverlay(showInTaskbar, forceActivate).GetValueOrDefault();
    }
    
    public static bool ShowWarning(string title, object content = null)
    {
        var modal = new ModalDialog
        {
            Title = title,
            InnerContent = content ?? string.Empty,
            MessageLevel = MessageLevel.Warning,
            ButtonsType = ModalDialogButtons.SingleProceed,
        };

        return modal.ShowDialogWithOverlay(showInTaskbar: false).GetValueOrDefault();
    }
    
    public static bool ShowInfo(string title, object content = null)
    {
        var modal = new ModalDialog
        {
            Title = title,
            InnerContent = content ?? string.Empty,
            MessageLevel = MessageLevel.Info,
            ButtonsType = ModalDialogButtons.SingleProceed,
        };

        return modal.ShowDialogWithOverlay(showInTaskbar: false).GetValueOrDefault();
    }
    
    public static bool Show(string title, object content = null)
    {
        var modal = new ModalDialog
        {
            Title = title,
            InnerContent = content ?? string.Empty,
            ButtonsType = ModalDialogButtons.SingleProceed
        };

        return modal.ShowDialogWithOverlay(showInTaskbar: false).GetValueOrDefault();
    }
    
    /// <summary>
    /// Blocks the caller until the token is cancelled, showing a medium loader with the message
    /// below it and no buttons. The method returns nothing, because cancellation is the only
    /// intended way out.
    /// </summary>
    public static void ShowLoader(string boxMessage, CancellationToken ct)
    {
        var modal = new ModalDialog
        {
            Title = string.Format(PellaTia.Resources.OperationInProgress),
            InnerContent = new Loader
            {
                Size = Loader.LoaderSize.Medium,
                Text = boxMessage,
                TextMargin = new Thickness(0, 16, 0, 0),
                TextPosition = Dock.Bottom
            },
            ButtonsType = ModalDialogButtons.NoButtons
        };
        
        // The callback runs on whichever thread cancels the token. It therefore hops to a pool
        // thread and then awaits the UI synchronization context before touching the window. If the
        // token is already cancelled, Register runs the callback at once.
        ct.Register(() =>
        {
            Task.Run(async () =>
            {
                await AsyncUtil.SynchronizationContextUI;
                modal.Close();
            });
        });
        
        
        // This check skips showing a window whose close has already been scheduled because the
        // token was cancelled before this point.
        if(!ct.IsCancellationRequested)
            modal.ShowDialogWithOverlay();
    }

    #endregion

    #region Member methods

    /// <summary>
    /// Hides Window.ShowDialog so callers get Result rather than DialogResult. A call made through
    /// a Window-typed reference still reaches the base method.
    /// </summary>
    public new bool? ShowDialog()
    {
        base.ShowDialog();
        return Result;
    }

    /// <summary>
    /// Both parts are optional: a template without a button of that name simply gets no handler.
    /// </summary>
    public override void OnApplyTemplate()
    {
        // minimize window behavior
        if (GetTemplateChild("MinimizeButton") is Button minimizeButton)
        {
            minimizeButton.Click += MinimizeButton_OnClick;
        }
        
        // close window behavior
        if (GetTemplateChild("CloseButton") is Button closeButton)
        {
            closeButton.Click += CloseButton_OnClick;
        }

        base.OnApplyTemplate();
    }

    /// <summary>
    /// Result is stored before DialogResult because assigning DialogResult to a window shown
    /// modally already starts closing it. DialogResult can only be set on a window opened with
    /// ShowDialog.
    /// </summary>
    private void SetResultAndClose(bool dialogResult)
    {
        Result = dialogResult;
        DialogResult = dialogResult;
        Close();
    }

    /// <summary>
    /// A null value becomes an empty string, and a string becomes a TextBlock built by
    /// TextBlockHelper.GetFormattedText. Any other object, such as the Loader passed by ShowLoader,
    /// is used unchanged.
    /// </summary>
    private static object GetContent(object value)
    {
        return value switch
        {
            null => string.Empty,
            string str => new TextBlock(Helpers.TextBlockHelper.GetFormattedText(str)),
            _ => value
        };
    }

    #endregion


    #region Event handlers

    private void MinimizeButton_OnClick(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);
    /// <summary>
    /// Closing through SystemCommands bypasses SetResultAndClose, so Result remains null.
    /// </summary>
    private void CloseButton_OnClick(object sender, RoutedEventArgs e) => SystemCommands.CloseWindow(this);

    #endregion
}
