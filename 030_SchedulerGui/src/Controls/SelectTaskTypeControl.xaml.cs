/*
 * Offers a fixed choice of task types: import, clash detection, and export for seven authoring
 * tools, each mapped to a display label. On load the first key in the dictionary is selected. Each
 * selection change sets CreationIsAvailable, Message and MessageLevel from the task type and then
 * raises SelectionChanged with the chosen arguments. Export choices turn creation off and show a
 * warning that names the tool, while import and clash detection turn it on. Any other task type
 * throws NotImplementedException, both when labels are built and when a selection is handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PellaTia;
using Scheduler.Proto;
using SharedGui.Scheduler.Data.Type;
using ralveto;

namespace Scheduler.Gui.Controls;

public partial class SelectTaskTypeControl : UserControl
{
    /// <summary>
    /// SelectedValue Property
    /// </summary>
    public static readonly DependencyProperty SelectedValueProperty =
        DependencyProperty.Register(nameof(SelectedValue), typeof(TaskCreationArgs), typeof(SelectTaskTypeControl), new PropertyMetadata(null));

    /// <summary>
    /// Message property
    /// </summary>
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(SelectTaskTypeControl), new PropertyMetadata(null));

    /// <summary>
    /// Message level property
    /// </summary>
    public static readonly DependencyProperty MessageLevelProperty =
        DependencyProperty.Register(nameof(MessageLevel), typeof(MessageLevel), typeof(SelectTaskTypeControl), new PropertyMetadata(MessageLevel.Success));

    /// <summary>
    /// CreationIsAvailable property
    /// </summary>
    public static readonly DependencyProperty CreationIsAvailableProperty =
        DependencyProperty.Register(nameof(CreationIsAvailable), typeof(bool), typeof(SelectTaskTypeControl), new PropertyMetadata(true));
    
    /// <summary>
    /// Place Holder property
    /// </summary>
    public static readonly DependencyProperty PlaceHolderProperty =
        DependencyProperty.Register(nameof(PlaceHolder), typeof(string), typeof(SelectTaskTypeControl), new PropertyMetadata(PellaTia.Resources.Select));

    /// <summary>
    /// Task types items source
    /// </summary>
    public Dictionary<TaskCreationArgs, string> ItemsSource { get; }
    
    /// <summary>
    /// Selected Value
    /// </summary>
    public TaskCreationArgs? SelectedValue
    {
        get => (TaskCreationArgs?) GetValue(SelectedValueProperty);
        set => SetValue(SelectedValueProperty, value);
    }

    /// <summary>
    /// Message property
    /// </summary>
    public string Message
    {
        get => (string) GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    /// <summary>
    /// Message level property
    /// </summary>
    public MessageLevel MessageLevel
    {
        get => (MessageLevel) GetValue(MessageLevelProperty);
        set => SetValue(MessageLevelProperty, value);
    }

    /// <summary>
    /// CreationIsAvailable property
    /// </summary>
    public bool CreationIsAvailable
    {
        get => (bool) GetValue(CreationIsAvailableProperty);
        set => SetValue(CreationIsAvailableProperty, value);
    }

    /// <summary>
    /// Place Holder property
    /// </summary>
    public string PlaceHolder
    {
        get => (string) GetValue(PlaceHolderProperty);
        set => SetValue(PlaceHolderProperty, value);
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public SelectTaskTypeControl()
    {
        // ItemsSource is assigned only after InitializeComponent has returned, from the dictionary
        // built below.
        InitializeComponent();
        // Entries are added through the indexer, so if two TaskCreationArgs compared equal, only
        // one entry would remain, carrying the later label.
        var taskTypeDictionary = new Dictionary<TaskCreationArgs, string>();
        
        // Import is inserted first, and Selector_OnLoaded selects the first key that the
        // dictionary enumerates.
        var taskArgs = new TaskCreationArgs(TaskType.Import);
        taskTypeDictionary[taskArgs] = GetTaskTypeFullString(taskArgs);
        
        taskArgs = new TaskCreationArgs(TaskType.ClashDetection);
        taskTypeDictionary[taskArgs] = GetTaskTypeFullString(taskArgs);
        
        // Each export entry carries the tool's display name as its CadName, which later fills both
        // its label and its warning message.
        taskArgs = new TaskCreationArgs(TaskType.Export, PellaTia.Resources.AuthoringToolType_Revit);
        taskTypeDictionary[taskArgs] = GetTaskTypeFullString(taskArgs);
        
        taskArgs = new TaskCreationArgs(TaskType.Export, PellaTia.Resources.AuthoringToolType_Navisworks);
        taskTypeDictionary[taskArgs] = GetTaskTypeFullString(taskArgs);
        
        taskArgs = new TaskCreationArgs(TaskType.Export, PellaTia.Resources.AuthoringToolType_AutoCad);
        taskTypeDictionary[taskArgs] = GetTaskTypeFullString(taskArgs);
        
        taskArgs = new TaskCreationArgs(TaskType.Export, PellaTia.Resources.AuthoringToolType_Plant3d);
        taskTypeDictionary[taskArgs] = GetTaskTypeFullString(taskArgs);
        
        taskArgs = new TaskCreationArgs(TaskType.Export, PellaTia.Resources.AuthoringToolName_Family_Civil3d);
        taskTypeDictionary[taskArgs] = GetTaskTypeFullString(taskArgs);
        
        taskArgs = new TaskCreationArgs(TaskType.Export, PellaTia.Resources.AuthoringToolName_Family_AdvanceSteel);
        taskTypeDictionary[taskArgs] = GetTaskTypeFullString(taskArgs);
        
        taskArgs = new TaskCreationArgs(TaskType.Export, PellaTia.Resources.AuthoringToolName_Family_MicroStation);
        taskTypeDictionary[taskArgs] = GetTaskTypeFullString(taskArgs);
        
        ItemsSource = taskTypeDictionary;
    }

    /// <summary>
    /// SelectionChanged event handler
    /// </summary>
    public event EventHandler<TaskCreationArgs>? SelectionChanged;

    private void Selector_OnLoaded(object sender, RoutedEventArgs e)
    {
        // FirstOrDefault would give null only for an empty dictionary, but the constructor always
        // fills it with nine entries.
        SelectedValue = ItemsSource.Keys.FirstOrDefault();
    }

    private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection leaves Message, MessageLevel and CreationIsAvailable unchanged and
        // raises no event.
        if (SelectedValue is null)
        {
            return;
        }

        switch (SelectedValue.TaskType)
        {
            case TaskType.Export:
                // Example: choosing the Revit export entry sets CreationIsAvailable to false,
                // fills ExportTaskMessage with the Revit name, and sets the level to Warning.
                CreationIsAvailable = false;
                Message = string.Format(PellaTia.Resources.Scheduler_TasksTable_ExportTaskMessage, SelectedValue.CadName);
                MessageLevel = MessageLevel.Warning;
                break;
            case TaskType.Import:
                CreationIsAvailable = true;
                Message = PellaTia.Resources.Scheduler_TasksTable_ImportTaskMessage;
                MessageLevel = MessageLevel.Success;
                break;
            case TaskType.ClashDetection:
                CreationIsAvailable = true;
                // An empty message replaces any earlier import or export text, so no stale message
                // stays on screen.
                Message = string.Empty;
                MessageLevel = MessageLevel.Success;
                break;
            default:
                // Unlisted task types throw from inside this event handler rather than being
                // skipped.
                throw new NotImplementedException();
        }
        
        // Raised only after the three properties are updated, so subscribers see a state that
        // matches the new selection.
        SelectionChanged?.Invoke(this, SelectedValue);
    }

    /// <summary>
    /// Builds the label shown for each entry; only export labels vary, through CadName.
    /// </summary>
    private static string GetTaskTypeFullString(TaskCreationArgs taskArgs)
    {
        switch (taskArgs.TaskType)
        {
            case TaskType.Import:
                return PellaTia.Resources.Scheduler_TaskHeader_TaskTypeImport;
            case TaskType.Export:
                // Example: an export entry whose CadName is the AutoCAD resource string gets that
                // name inserted into the export header format.
                return string.Format(PellaTia.Resources.Scheduler_TaskHeader_TaskTypeExport, taskArgs.CadName);
            case TaskType.ClashDetection:
                return PellaTia.Resources.Scheduler_TaskHeader_TaskTypeClashDetection;
            default:
                throw new NotImplementedException();
        }
    }
}
