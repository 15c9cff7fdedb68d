/*
 * Provides a generic With extension that runs a setup action on any object and returns that same
 * object.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Application = System.Windows.Application;
using DataGrid = System.Windows.Controls.DataGrid;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;

namespace Zenmetix.App.Modules.Spreadsheet
{
	internal static class FluentExtensions
	{
		public static T With<T>(this T item, Action<T> setup)
		{
			setup(item);
			return item;
		}
	}
}
