/*
 * Lays out children in wrapped lines and spreads each line's free space as equal gaps between the
 * items. OrientedSize turns width and height into Direct (along a line) and Indirect (across
 * lines) lengths, so one algorithm serves both orientations. MeasureOverride sums the sizes of the
 * lines it wraps. ArrangeOverride wraps the same way and passes each line to ArrangeLine. The gap
 * is worked out once, from the first line arranged, and shared by reference with every later line,
 * so items line up in columns.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace System.Windows.Controls
{
	/// <summary>
	/// Represents custom wrap panel implementation which shows all line items evenly distributed.
	/// </summary>
	public class BalancedWrapPanel : Panel
	{
		#region Public properties
		/// <summary>
		/// Gets or sets the custom item height which is applied to all items.
		/// </summary>
		[System.ComponentModel.TypeConverter(typeof(LengthConverter))]
		public double ItemHeight
		{
			get { return (double)this.GetValue(ItemHeightProperty); }
			set { this.SetValue(ItemHeightProperty, value); }
		}

		/// <summary>
		/// Gets or sets the custom item width which is applied to all items.
		/// </summary>
		[System.ComponentModel.TypeConverter(typeof(LengthConverter))]
		public double ItemWidth
		{
			get { return (double)this.GetValue(ItemWidthProperty); }
			set { this.SetValue(ItemWidthProperty, value); }
		}

		/// <summary>
		/// Gets or sets the orientation of a <see cref="BalancedWrapPanel"/>.
		/// </summary>
		public Orientation Orientation
		{
			get { return (Orientation)this.GetValue(OrientationProperty); }
			set { this.SetValue(OrientationProperty, value); }
		}

		/// <summary>
		/// Accepts only Horizontal or Vertical. Any other value is reverted and then throws.
		/// </summary>
		private static void OnOrientationPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var panel = (BalancedWrapPanel)d;
			var value = (Orientation)e.NewValue;
			// This flag is set just before a revert. The revert fires this callback again, and the
			// callback clears the flag and returns without validating or invalidating.
			if (panel._ignorePropertyChange) { panel._ignorePropertyChange = false; return; }

			// Validate value
			if (value != Orientation.Vertical &&
				value != Orientation.Horizontal)
			{
				panel._ignorePropertyChange = true;
				panel.SetValue(OrientationProperty, (Orientation)e.OldValue);
				throw new ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Invalid Orientation value '{0}'.", value), "value");
			}

			panel.InvalidateMeasure();
		}

		/// <summary>
		/// Gets or sets a value indicating whether last line items would be stretched proportionally in remaining free space.
		/// </summary>
		public bool AlignLastItems
		{
			get { return (bool)this.GetValue(AlignLastItemsProperty); }
			set { this.SetValue(AlignLastItemsProperty, value); }
		}

		/// <summary>
		/// The gaps are only worked out during arrange, so a new measure pass is not needed here.
		/// </summary>
		private static void OnAlignLastItemsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var panel = (BalancedWrapPanel)d;
			panel.InvalidateArrange();
		}
		#endregion

		#region Private& internal fields
		/// <summary>
		/// NaN, the default, means each child's own desired size is used. Any other value sets a
		/// fixed size for every item.
		/// </summary>
		public static readonly DependencyProperty ItemHeightProperty = DependencyProperty.Register("ItemHeight", typeof(double), typeof(BalancedWrapPanel), new PropertyMetadata(double.NaN, OnItemHeightOrWidthPropertyChanged));
		public static readonly DependencyProperty ItemWidthProperty = DependencyProperty.Register("ItemWidth", typeof(double), typeof(BalancedWrapPanel), new PropertyMetadata(double.NaN, OnItemHeightOrWidthPropertyChanged));
		public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register("Orientation", typeof(Orientation), typeof(BalancedWrapPanel), new PropertyMetadata(Orientation.Horizontal, OnOrientationPropertyChanged));
		public static readonly DependencyProperty AlignLastItemsProperty = DependencyProperty.Register("AlignLastItems", typeof(bool), typeof(BalancedWrapPanel), new PropertyMetadata(false, OnAlignLastItemsPropertyChanged));

		/// <summary>
		/// Used by both change callbacks, so the revert they make does not run validation a second
		/// time.
		/// </summary>
		private bool _ignorePropertyChange;
		#endregion

		#region Private methods
		private static void OnItemHeightOrWidthPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var panel = (BalancedWrapPanel)d;
			var value = (double)e.NewValue;
			if (panel._ignorePropertyChange)
			{
				panel._ignorePropertyChange = false; return;
			}

			// NaN passes. Zero, negative values and positive infinity are reverted to the old
			// value before the exception is thrown.
			if (!double.IsNaN(value))
			{
				if (value <= 0 ||
					double.IsPositiveInfinity(value))
				{
					panel._ignorePropertyChange = true;
					panel.SetValue(e.Property, (double)e.OldValue);

					throw new ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Invalid length value '{0}'.", value), "value");
				}
			}

			panel.InvalidateMeasure();
		}
		#endregion

		#region Overriden methods
		/// <summary>
		/// Measures the child elements of a <see cref="T:System.Windows.Controls.BalancedWrapPanel"/> in anticipation of arranging them during the <see cref="M:System.Windows.Controls.BalancedWrapPanel.ArrangeOverride(System.Windows.Size)"/> pass.
		/// </summary>
		/// <param name="constraint">An upper limit <see cref="T:System.Windows.Size"/> that should not be exceeded.</param>
		/// <returns>A <see cref="T:System.Windows.Size"/> that represents the size that is required to arrange child content.</returns>
		protected override Size MeasureOverride(Size constraint)
		{
			// Example, horizontal, width 200, three children 80 by 30: the first two make a line
			// of 160. The third would make 240, so the line closes and the third starts a new
			// line. Result: 160 wide by 60 tall.
			var orientation = this.Orientation;
			var lineSize = new OrientedSize(orientation);
			var measureSize = new OrientedSize(orientation);
			var layoutSlotSize = new OrientedSize(orientation, constraint.Width, constraint.Height);

			var desiredSize = new Size(0, 0);

			var itemWidth = this.ItemWidth;
			var itemHeight = this.ItemHeight;
			var hasCustomItemWidth = !double.IsNaN(itemWidth);
			var hasCustomItemHeight = !double.IsNaN(itemHeight);
			// A child is measured against the fixed item size where one is set, and otherwise
			// against the whole constraint.
			var childSize = new Size(
				hasCustomItemWidth ? itemWidth : constraint.Width,
				hasCustomItemHeight ? itemHeight : constraint.Height);

			foreach (UIElement child in this.Children)
			{
				child.Measure(childSize);
				var childMeasuredSize = new OrientedSize(orientation,
					hasCustomItemWidth ? itemWidth : child.DesiredSize.Width,
					hasCustomItemHeight ? itemHeight : child.DesiredSize.Height);

				// The current line plus this child would pass the slot length, so the line's
				// length goes into the running maximum and its thickness is added before a new
				// line starts.
				if ((lineSize.Direct + childMeasuredSize.Direct).IsGreaterThan(layoutSlotSize.Direct))
				{
					measureSize.Direct = Math.Max(lineSize.Direct, measureSize.Direct);
					measureSize.Indirect += lineSize.Indirect;
					lineSize = childMeasuredSize;

					// A child longer than the slot on its own takes a whole line by itself, and
					// the next child starts a fresh empty line.
					if (childMeasuredSize.Direct.IsGreaterThan(layoutSlotSize.Direct))
					{
						measureSize.Direct = Math.Max(childMeasuredSize.Direct, measureSize.Direct);
						measureSize.Indirect += childMeasuredSize.Indirect;
						lineSize = new OrientedSize(orientation);
					}
				}
				else
				{
					lineSize.Direct += childMeasuredSize.Direct;
					lineSize.Indirect = Math.Max(lineSize.Indirect, childMeasuredSize.Indirect);
				}
			}



			// Closes the last open line. Without this step its size would be left out.
			measureSize.Direct = Math.Max(lineSize.Direct, measureSize.Direct);
			measureSize.Indirect += lineSize.Indirect;

			desiredSize = new Size(measureSize.Width, measureSize.Height);
			return desiredSize;
		}

		/// <summary>
		/// Invoked, to arrange the size of a <see cref="T:System.Windows.Controls.BalancedWrapPanel"/> object's children.
		/// </summary>
		/// <param name="finalSize">The size that this <see cref="T:System.Windows.Controls.BalancedWrapPanel"/> object should use to arrange its children.</param>
		/// <returns>The size that this panel uses after it arranges its children.</returns>
		protected override Size ArrangeOverride(Size finalSize)
		{
			var orientation = this.Orientation;
			var lineSize = new OrientedSize(orientation);
			var measureSize = new OrientedSize(orientation, finalSize.Width, finalSize.Height);

			var itemWidth = this.ItemWidth;
			var itemHeight = this.ItemHeight;
			var hasCustomItemWidth = !double.IsNaN(itemWidth);
			var hasCustomItemHeight = !double.IsNaN(itemHeight);

			// Offset across lines, in the Indirect direction, where the next line starts.
			double u = 0;

			// The fixed item length along the line direction, or null when each child uses its own
			// desired length.
			var directDelta = orientation == Orientation.Horizontal ? (hasCustomItemWidth ? (double?)itemWidth : null) : (hasCustomItemHeight ? (double?)itemHeight : null);
			var children = this.Children;
			var countChildren = children.Count;
			var lineStart = 0;
			// -1 means no gap has been worked out yet. ArrangeLine sets it on the first line and
			// all later lines reuse it.
			var directSlackSlice = -1d;

			for (int index = 0; index < countChildren; index++)
			{
				var child = children[index];
				var childMeasuredSize = new OrientedSize(orientation,
					hasCustomItemWidth ? itemWidth : child.DesiredSize.Width,
					hasCustomItemHeight ? itemHeight : child.DesiredSize.Height);

				// Same wrapping test as MeasureOverride, but against the final size, so the lines
				// break in the same places as measured when the size is unchanged.
				if ((lineSize.Direct + childMeasuredSize.Direct).IsGreaterThan(measureSize.Direct))
				{
					// An overflow at the very first child of a line leaves nothing to arrange yet.
					if (index > lineStart)
					{
						this.ArrangeLine(lineStart, index, directDelta, measureSize.Direct, u, lineSize.Indirect, ref directSlackSlice);
					}
					u += lineSize.Indirect;
					lineSize = childMeasuredSize;
					lineStart = index;

					if (childMeasuredSize.Direct.IsGreaterThan(measureSize.Direct))
					{
						//instead of double espacing before and after the item, attach the space at the end, to ensure alignment
						this.ArrangeLine(index, index + 1, directDelta, measureSize.Direct, u, childMeasuredSize.Indirect, ref directSlackSlice);
						u += lineSize.Indirect;
						lineSize = new OrientedSize(orientation);
						lineStart = index + 1;
					}
				}
				else
				{
					lineSize.Direct += childMeasuredSize.Direct;
					lineSize.Indirect = Math.Max(lineSize.Indirect, childMeasuredSize.Indirect);
				}



			}

			if (lineStart < countChildren)
			{
				// If every child fit on one line, the gap is set to 0, so that single line is
				// packed from the start with no spacing.
				if (lineStart == 0 && directSlackSlice < 0)
				{
					directSlackSlice = 0;
				}

				this.ArrangeLine(lineStart, countChildren, directDelta, measureSize.Direct, u, lineSize.Indirect, ref directSlackSlice);
			}

			return finalSize;
		}

		/// <summary>
		/// Places children lineStart through lineEnd - 1 at indirectOffset. Each one is
		/// indirectGrowth thick, and the gap is placed before and after each item.
		/// </summary>
		private void ArrangeLine(int lineStart, int lineEnd, double? directDelta, double directMaximum, double indirectOffset, double indirectGrowth, ref double directSlackSlice)
		{
			var orientation = this.Orientation;
			bool isHorizontal = orientation == System.Windows.Controls.Orientation.Horizontal;
			var children = this.Children;

			if (directSlackSlice < 0)
			{
				double directUsed = 0;
				double itemsCountPerLine = 0;
				var itemLengthDefined = isHorizontal ? this.ItemWidth : this.ItemHeight;
				// With AlignLastItems and a fixed item length, the gap comes from how many fixed
				// items fit, not from the actual children, so a short line gets the same gap as a
				// full one.
				if (this.AlignLastItems && !double.IsNaN(itemLengthDefined))
				{
					itemsCountPerLine = Math.Floor(directMaximum / itemLengthDefined);
					directUsed = itemsCountPerLine * itemLengthDefined;
				}
				else
				{
					// Otherwise the gap comes from the actual items on this line.
					itemsCountPerLine = lineEnd - lineStart;

					for (int i = lineStart; i < lineEnd; i++)
					{
						var child = children[i];
						var childMeasuredSize = new OrientedSize(orientation, child.DesiredSize.Width, child.DesiredSize.Height);
						var directStep = directDelta.HasValue ? directDelta.Value : childMeasuredSize.Direct;

						directUsed += directStep;
					}
				}

				var directFreeSpace = directMaximum - directUsed;
				// Free space is split into one more gap than there are items. Example: a row of
				// 300 holding three items of 80 leaves 60, giving a gap of 15, so the items sit at
				// x = 15, 110 and 205.
				directSlackSlice = directFreeSpace / (itemsCountPerLine + 1);
			}


			var childX = directSlackSlice;
			for (int i = lineStart; i < lineEnd; i++)
			{
				var child = children[i];
				var childMeasuredSize = new OrientedSize(orientation, child.DesiredSize.Width, child.DesiredSize.Height);
				var directGrowth = directDelta.HasValue ? directDelta.Value : childMeasuredSize.Direct;
				// For Vertical, x and y trade places, and so do width and height.
				var rect = isHorizontal ? new Rect(childX, indirectOffset, directGrowth, indirectGrowth) : new Rect(indirectOffset, childX, indirectGrowth, directGrowth);

				child.Arrange(rect);
				childX += directGrowth + directSlackSlice;
			}
		}
		#endregion
	}
	#region Internal structures
	/// <summary>
	/// Holds a size as lengths along and across the line direction. For Horizontal, Direct is the
	/// width and Indirect the height. For Vertical it is the other way round.
	/// </summary>
	internal struct OrientedSize
	{
		private Orientation _orientation;
		private double _direct;
		private double _indirect;

		public Orientation Orientation { get { return this._orientation; } }
		public double Direct { get { return this._direct; } set { this._direct = value; } }
		public double Indirect { get { return this._indirect; } set { this._indirect = value; } }

		public double Width
		{
			get { return this.Orientation == Orientation.Horizontal ? this.Direct : this.Indirect; }
			set
			{
				if (this.Orientation == Orientation.Horizontal) { this.Direct = value; } else { this.Indirect = value; }
			}
		}

		public double Height
		{
			get { return this.Orientation == Orientation.Horizontal ? this.Indirect : this.Direct; }
			set
			{
				if (this.Orientation == Orientation.Horizontal) { this.Indirect = value; } else { this.Direct = value; }
			}
		}

		public OrientedSize(Orientation orientation) : this(orientation, 0d, 0d) { }

		public OrientedSize(Orientation orientation, double width, double height)
		{
			this._orientation = orientation;
			// A struct constructor has to assign every field before the Width and Height setters
			// can be called on this.
			this._direct = 0d;
			this._indirect = 0d;

			this.Width = width;
			this.Height = height;
		}
	}
	#endregion
}
