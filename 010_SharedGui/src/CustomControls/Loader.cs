/*
 * A busy-indicator control whose properties feed its template: a size choice, an IsLoading flag, a
 * brush, an optional caption with docking side and margin, and two animation values. Size has no
 * change callback, so no code here derives Diameter or Thickness from it; both are internal and
 * default to 0.0.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SharedGui.CustomControls
{
	public class Loader : Control
	{
		/// <summary>
		/// Regular is an alias carrying Medium's value, so the two names compare equal.
		/// </summary>
		public enum LoaderSize
		{
			ExtraSmall,
			Small,
			Medium,
			Big, Regular = Medium, // the names 034's view models use
		}

		public static readonly DependencyProperty SizeProperty;
		public static readonly DependencyProperty IsLoadingProperty;

		public static readonly DependencyProperty DiameterProperty;
		public static readonly DependencyProperty ThicknessProperty;

		public static readonly DependencyProperty ColorProperty;
		public static readonly DependencyProperty TextProperty;
		public static readonly DependencyProperty TextPositionProperty;
		public static readonly DependencyProperty TextMarginProperty;
		public static readonly DependencyProperty AnimationGapProperty;
		public static readonly DependencyProperty AnimationToProperty;

		public LoaderSize Size
		{
			get => (LoaderSize) GetValue(SizeProperty);
			set => SetValue(SizeProperty, value);
		}

		public bool IsLoading
		{
			get => (bool) GetValue(IsLoadingProperty);
			set => SetValue(IsLoadingProperty, value);
		}

		/// <summary>
		/// Internal in C#, but the dependency property field is public, so styles and bindings can
		/// still set it.
		/// </summary>
		internal double Diameter
		{
			get => (double)GetValue(DiameterProperty);
			set => SetValue(DiameterProperty, value);
		}

		internal double Thickness
		{
			get => (double)GetValue(ThicknessProperty);
			set => SetValue(ThicknessProperty, value);
		}

		public Brush Color
		{
			get => (Brush) GetValue(ColorProperty);
			set => SetValue(ColorProperty, value);
		}

		public string Text
		{
			get => (string)GetValue(TextProperty);
			set => SetValue(TextProperty, value);
		}

		public Dock TextPosition
		{
			get => (Dock) GetValue(TextPositionProperty);
			set => SetValue(TextPositionProperty, value);
		}

		public Thickness TextMargin
		{
			get => (Thickness) GetValue(TextMarginProperty);
			set => SetValue(TextMarginProperty, value);
		}

		public double AnimationGap
		{
			get => (double) GetValue(AnimationGapProperty);
			set => SetValue(AnimationGapProperty, value);
		}

		public double AnimationTo
		{
			get => (double)GetValue(AnimationToProperty);
			set => SetValue(AnimationToProperty, value);
		}
		

		static Loader()
		{
			// Size defaults to the smallest choice.
			const LoaderSize defaultSize = LoaderSize.ExtraSmall;
			
			SizeProperty = DependencyProperty.Register("Size", typeof(LoaderSize), typeof(Loader),
				new PropertyMetadata(defaultSize));

			IsLoadingProperty = DependencyProperty.Register("IsLoading", typeof(bool), typeof(Loader),
				new PropertyMetadata(false));

			DiameterProperty = DependencyProperty.Register("Diameter", typeof(double), typeof(Loader), new PropertyMetadata(0.0));
			ThicknessProperty = DependencyProperty.Register("Thickness", typeof(double), typeof(Loader), new PropertyMetadata(0.0));
			ColorProperty = DependencyProperty.Register("Color", typeof(Brush), typeof(Loader), new PropertyMetadata(null));
			TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(Loader), new PropertyMetadata(null));
			// The caption docks on the left unless TextPosition is set.
			TextPositionProperty = DependencyProperty.Register("TextPosition", typeof(Dock), typeof(Loader), new PropertyMetadata(Dock.Left));
			TextMarginProperty = DependencyProperty.Register("TextMargin", typeof(Thickness), typeof(Loader), new PropertyMetadata(new Thickness()));

			// Both animation values default to 0.0 and have no change callbacks.
			AnimationGapProperty = DependencyProperty.Register("AnimationGap", typeof(double), typeof(Loader), new PropertyMetadata(0.0));
			
			AnimationToProperty = DependencyProperty.Register("AnimationTo", typeof(double), typeof(Loader), 
				new PropertyMetadata(0.0));

			DefaultStyleKeyProperty.OverrideMetadata(typeof(Loader),
				new FrameworkPropertyMetadata(typeof(Loader)));
		}
	}
}
