/*
 * Attaches an enum Id to DataGrid columns as a WPF attached property, and lists the row containers
 * a DataGrid has already generated.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SharedGui.Scheduler.Extensions;

public static class DataGridExtensions
{
	public static readonly DependencyProperty IdProperty = DependencyProperty.RegisterAttached(
		"Id", typeof(Enum), typeof(DataGridExtensions), new PropertyMetadata(default(Enum)));


	public static Enum GetId(this DependencyObject obj)
	{
		// Non-column objects read as null, so the Id only has meaning on columns.
		if (obj is not DataGridColumn)
		{
			return null;
		}

		return (Enum)obj.GetValue(IdProperty);
	}

	public static void SetId(DependencyObject obj, Enum value)
	{
		// Setting the Id on anything but a column does nothing.
		if (obj is not DataGridColumn)
		{
			return;
		}

		obj.SetValue(IdProperty, value);
	}

	public static IEnumerable<DataGridRow> GetAllRows(this DataGrid dataGrid)
	{
		if (dataGrid.ItemsSource == null)
		{
			yield break;
		}

		foreach (var item in dataGrid.ItemsSource)
		{
			// Items with no generated container, such as virtualized rows that are out of view,
			// are skipped, so the result can be shorter than ItemsSource.
			if (dataGrid.ItemContainerGenerator.ContainerFromItem(item) is DataGridRow row)
			{
				yield return row;
			}
		}
	}
}
