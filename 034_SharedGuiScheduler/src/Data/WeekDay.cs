/*
 * A checkable day of the week for the view, pairing a localized display name with a day value;
 * GetAllDays lists the days from Monday to Sunday.
 */
using System.Collections.Generic;
using Scheduler.Proto;
using SharedGui.ViewModels;
using PellaTia;

namespace SharedGui.Scheduler.Data;

public class WeekDay : BaseViewModel
{
    public WeekDay(string name, DaysOfTheWeek day)
    {
        Name = name;
        Day = day;
    }
    
    public string Name { get; }
    
    public DaysOfTheWeek Day { get; }
    
    private bool _isChecked;

    public bool IsChecked
    {
        get => _isChecked;
        set => SetField(ref _isChecked, value);
    }
    
    /// <summary>
    /// This is an iterator, so each enumeration yields seven new unchecked instances, and check
    /// marks set on one enumeration are not kept in the next.
    /// </summary>
    public static IEnumerable<WeekDay> GetAllDays()
    {
        yield return new WeekDay(Resources.Weekday_Mon, DaysOfTheWeek.Monday);
        yield return new WeekDay(Resources.Weekday_Tue, DaysOfTheWeek.Tuesday);
        yield return new WeekDay(Resources.Weekday_Wed, DaysOfTheWeek.Wednesday);
        yield return new WeekDay(Resources.Weekday_Thu, DaysOfTheWeek.Thursday);
        yield return new WeekDay(Resources.Weekday_Fri, DaysOfTheWeek.Friday);
        yield return new WeekDay(Resources.Weekday_Sat, DaysOfTheWeek.Saturday);
        yield return new WeekDay(Resources.Weekday_Sun, DaysOfTheWeek.Sunday);
    }
}
