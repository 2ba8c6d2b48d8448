/*
 * Animates a dash pattern for properties of type DoubleCollection, such as a stroke dash array.
 * Each tick, it interpolates the dash length between From and To by clock progress and returns a
 * new two-entry collection of that length and the fixed Gap.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SharedGui.Animations;

public class DashArrayAnimation : AnimationTimeline
{
    public static readonly DependencyProperty FromProperty = DependencyProperty.Register(
        nameof(From), typeof(double), typeof(DashArrayAnimation));

    public static readonly DependencyProperty ToProperty = DependencyProperty.Register(
        nameof(To), typeof(double), typeof(DashArrayAnimation));

    public static readonly DependencyProperty GapProperty = DependencyProperty.Register(
        nameof(Gap), typeof(double), typeof(DashArrayAnimation));

    /// <summary>
    /// Returning DoubleCollection lets WPF apply this timeline to dash-array properties instead of
    /// a plain double.
    /// </summary>
    public override Type TargetPropertyType => typeof(DoubleCollection);

    public double From
    {
        get => (double)GetValue(FromProperty);
        set => SetValue(FromProperty, value);
    }

    public double To
    {
        get => (double)GetValue(ToProperty);
        set => SetValue(ToProperty, value);
    }

    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    public override object GetCurrentValue(object defaultOriginValue, object defaultDestinationValue,
        AnimationClock animationClock) {
        // Both branches compute From + p·(To − From). With From 0, To 10 and progress 0.5, the
        // dash is 5. A null progress counts as 0 and yields From.
        double result;
        if (From > To) {
            result = (1 - animationClock.CurrentProgress.GetValueOrDefault()) * (From - To) + To;
        } else {
            result = animationClock.CurrentProgress.GetValueOrDefault() * (To - From) + From;
        }

        var dashArray = new DoubleCollection();
        dashArray.Add(result);
        dashArray.Add(Gap);
        return dashArray;
    }

    /// <summary>
    /// Freezable needs this factory to create instances when the timeline is cloned or frozen.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new DashArrayAnimation();
}
