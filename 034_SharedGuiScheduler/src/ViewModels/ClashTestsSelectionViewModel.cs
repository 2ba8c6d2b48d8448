/*
 * View models for picking clash tests: a list of selectable items plus the chosen test type. An
 * item is either a bare name or built from a clash test wrapper. The wrapper path copies the
 * default priority and assignee, takes the stamp abbreviation from between parentheses, and
 * resolves a stamp color from the cache's presets.
 */
using System.Collections.ObjectModel;
using Evvirel.Clashes;
using SharedGui.Scheduler.Data.Type;
using SharedGui.ViewModels;
using vim;
using static vim.MarkerAPI;

namespace SharedGui.Scheduler.ViewModels;

public class ClashTestsSelectionViewModel : BaseViewModel
{
    private ClashDetectionTestsType _selectionTestsType;

    public ClashDetectionTestsType SelectionTestsType
    {
        get => _selectionTestsType;
        set => SetField(ref _selectionTestsType, value);
    }

    public ObservableCollection<ClashTestsSelectionItem> Items { get; init; }
        = new();
}

public class ClashTestsSelectionItem : BaseViewModel
{
    private bool _isSelected;
    
    public ClashTestsSelectionItem(string name)
    {
        Name = name;
    }

    public ClashTestsSelectionItem(Evvirel.Clashes.SClashesTestWrapper wrapper, Cache cache)
    {
        ClashTest = wrapper;
        Name = wrapper.TestName;

        // The cast works on the numeric value, so the wrapper's default priority numbers must
        // match the marker enum's numbers.
        Priority = (SMarker.PriorityEnum)wrapper.PriorityDefault;
        Assignee = wrapper.AssigneeDefault;
        // e.g. "General (G)" should get back "G"
        Stamp = wrapper.StampDefault.Split('(', ')').Skip(1).FirstOrDefault() ?? string.Empty;
        // A name without parentheses, such as "General", splits into one part, so Stamp is empty
        // and the color lookup gets an empty abbreviation.
        StampColor = GetStampColor(cache, Stamp);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public SClashesTestWrapper? ClashTest { get; }
    public string Name { get; }
    public SMarker.PriorityEnum? Priority { get; }
    public string Stamp { get; }
    public ColorTypeEnum StampColor { get; }
    public string Assignee { get; }
    
    /// <summary>
    /// A preset's own color wins, otherwise its parent's color is used. Yellow is returned when the
    /// cache is null, when no preset matches, when there is no parent, or when both colors are
    /// CT_NONE.
    /// </summary>
    private static ColorTypeEnum GetStampColor(Cache cache, string stamp)
    {
        var preset = cache?.presets.GetByAbbr(stamp);
        if (preset == null)
            return ColorTypeEnum.Yellow;
        if ((ColorTypeEnum)preset.StampColor != ColorTypeEnum.CT_NONE)
            return (ColorTypeEnum)preset.StampColor;
        
        var parentPreset = cache?.presets.Get(preset.ParentGUID);
        if (parentPreset == null
            || (ColorTypeEnum)parentPreset.StampColor == ColorTypeEnum.CT_NONE)
        {
            return ColorTypeEnum.Yellow;
        }

        return (ColorTypeEnum)parentPreset.StampColor;
    }
}
