/*
 * Drives the sheet selection dialog around one IProvider. Loading starts an asynchronous
 * collection that shows progress, lets a category provider choose its category, and rebuilds the
 * provider's tree. Optional provider interfaces then add printers, linked documents and additional
 * files. Setting LinkedDocs cancels any running collection, waits until it signals that it has
 * ended, and starts a new one. _init, _cancellationTokenSource and _cancelPerformedEvent are
 * shared between these paths and must be kept in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using amazon.lib;
using PellaTia;
using SharedGui.Cads.Sheets.Helpers;
using SharedGui.Cads.Sheets.Infrastructure.Interfaces;
using SharedGui.Cads.Sheets.Views.Windows;

using SharedGui.Commands;
using static ralveto.Utils;

using vim;

namespace SharedGui.Cads.Sheets.ViewModels
{
	public class SheetsWindowViewModel : BaseViewModel
	{
		private int _categoriesSelectedIndex;
		private int _selectedIndex;
		private double _currentProgress;
		private bool _linkedDocs;
		private bool _displayProgress;
		private bool _displayCategories;
		private bool _displayLinkedDocuments;
		private bool _displayExportFormat;
		private bool _isSelectedPrinterSupported;
		private bool _displaySelectSheetsToExportLabel;
		/// <summary>
		/// Set when a collection starts and never cleared by it, so any later CollectSheetData call
		/// returns at once unless ProceedLinkedDocs resets this flag.
		/// </summary>
		private bool _init;
		private bool _projectHasSheets;
		private bool _displayTreeView = true;
		private string _selectedAdditionalFile;
		private List<string> _categories;
		private ObservableCollection<string> _additionalFiles;
		private Progress<double> _progress;
		private PrinterInfo _selectedPrinter;
		private SheetsWindow _window;
		/// <summary>
		/// Non-null only while a collection is running, because CollectSheetData sets it to null in
		/// its finally block.
		/// </summary>
		private CancellationTokenSource _cancellationTokenSource;
		/// <summary>
		/// Created by ProceedLinkedDocs before it cancels, and set in the collection's finally
		/// block so the waiting code can continue.
		/// </summary>
		private ManualResetEvent _cancelPerformedEvent;

		public ObservableCollection<PrinterInfo> PdfPrinters { get; } = new ObservableCollection<PrinterInfo>();

		public SheetsWindowViewModel(IProvider provider, SheetsWindow window)
		{
			Provider = provider;
			Provider.Sheets.CollectionChanged += Sheets_OnCollectionChanged;
			// True when the host supports additional files or any top node has children. It is
			// recomputed on every change to Sheets.
			ProjectHasSheets = HostApp.IsSheetsSupportSupportAdditionalFiles(Provider.VisualSettings.HostID) ||
				Provider.Sheets.Any(s => s.Children.Any());

			SaveCommand = new Command<SheetsWindow>(OnSaveCommandExecuted);
			CancelCommand = new Command<SheetsWindow>(OnCancelCommandExecuted);
			LoadedCommand = new Command<SheetsWindow>(OnLoadedCommandExecuted);
			HelpMessageCommand = new Command<SheetsWindow>(OnHelpMessageCommandExecuted);
			AddAdditionalFilesCommand = new Command<SheetsWindow>(OnAddAdditionalFilesCommandExecuted);
			RemoveAdditionalFilesCommand = new Command<SheetsWindow>(OnRemoveAdditionalFilesCommandExecuted);
			RemoveAllAdditionalFilesCommand = new Command<SheetsWindow>(OnRemoveAllAdditionalFilesCommandExecuted);

			// Progress<T> posts each report to the synchronization context that was current when
			// the view model was built.
			_progress = new Progress<double>(p => CurrentProgress = p);
			_window = window;
		}

		/// <summary>
		/// Holds the error that made sheet collection fail and close the window.
		/// </summary>
		public Exception CaughtException { get; private set; }

		public IProvider Provider { get; }

		/// <summary>
		/// Set only by cancel. Apart from this flag, save and cancel both save the selection and
		/// set DialogResult to true.
		/// </summary>
		public bool Prev { get; private set; }

		public List<string> Categories
		{
			get => _categories;
			set => SetField(ref _categories, value);
		}

		public ObservableCollection<string> AdditionalFiles
		{
			get => _additionalFiles;
			set => SetField(ref _additionalFiles, value);
		}

		public int CategoriesSelectedIndex
		{
			get => _categoriesSelectedIndex;
			set
			{
				SetField(ref _categoriesSelectedIndex, value);
				// Runs on every set, even when the value is unchanged, so assigning the index also
				// reselects the category and rebuilds the tree.
				UpdateCategories(value);
			}
		}

		public int SelectedIndex
		{
			get => _selectedIndex;
			set => SetField(ref _selectedIndex, value);
		}

		public bool LinkedDocs
		{
			get => _linkedDocs;
			set
			{
				SetField(ref _linkedDocs, value);
				// Every set asks for a reload. ProceedLinkedDocs ignores the request while _init
				// is false or when the provider has no linked documents.
				ProceedLinkedDocs(value);
			}
		}

		public PrinterInfo SelectedPrinter
		{
			get => _selectedPrinter;
			set
			{
				// The Supported flag and the export flags are refreshed only when SetField returns
				// true.
				if (!SetField(ref _selectedPrinter, value))
				{
					return;
				}

				IsSelectedPrinterSupported = value.Supported;
				UpdateExportFlags(value);
			}
		}

		public double CurrentProgress
		{
			get => _currentProgress;
			set => SetField(ref _currentProgress, value);
		}

		public bool IsSelectedPrinterSupported
		{
			get => _isSelectedPrinterSupported;
			set => SetField(ref _isSelectedPrinterSupported, value);
		}

		public bool DisplayProgress
		{
			get => _displayProgress;
			set => SetField(ref _displayProgress, value);
		}

		public bool DisplayCategories
		{
			get => _displayCategories;
			set => SetField(ref _displayCategories, value);
		}

		public bool DisplayTreeView
		{
			get => _displayTreeView;
			set => SetField(ref _displayTreeView, value);
		}

		public bool DisplayExportFormat
		{
			get => _displayExportFormat;
			set => SetField(ref _displayExportFormat, value);
		}

		public bool DisplayLinkedDocuments
		{
			get => _displayLinkedDocuments;
			set => SetField(ref _displayLinkedDocuments, value);
		}

		public bool DisplaySelectSheetsToExportLabel
		{
			get => _displaySelectSheetsToExportLabel;
			set => SetField(ref _displaySelectSheetsToExportLabel, value);
		}

		public bool ProjectHasSheets
		{
			get => true;
			set => SetField(ref _projectHasSheets, value);
		}

		public string SelectedAdditionalFile
		{
			get => _selectedAdditionalFile;
			set => SetField(ref _selectedAdditionalFile, value);
		}

		public ICommand SaveCommand { get; }
		private void OnSaveCommandExecuted(SheetsWindow window)
		{
			if (window is null)
			{
				return;
			}

			Provider.SaveCurrentSelection();
			window.DialogResult = true;
			window.Close();
		}

		public ICommand CancelCommand { get; }
		private void OnCancelCommandExecuted(SheetsWindow window)
		{
			if (window is null)
			{
				return;
			}

			Log.Write("user cancel click");
			Provider.SaveCurrentSelection();
			window.DialogResult = true;
			Prev = true;
			window.Close();
		}

		public ICommand LoadedCommand { get; }
		private void OnLoadedCommandExecuted(SheetsWindow window)
		{
			if (window is null)
			{
				return;
			}

			_cancellationTokenSource = new CancellationTokenSource();
			// This call is not awaited, so the lines below run as soon as the collection first
			// yields or finishes.
			CollectSheetData(Provider, _cancellationTokenSource.Token, true, true);

			if (Provider is ILinkedDocuments linkedDoc)
			{
				DisplayLinkedDocuments = linkedDoc.IsLinkedSheets;
			}

			if (Provider is IPrinters printers)
			{
				// The index is read first but applied only after PdfPrinters has been filled, so
				// it indexes into the full list.
				int index = printers.SelectedIndexPrinter();

				foreach (var printer in printers.PdfPrinters)
				{
					PdfPrinters.Add(printer);
				}

				SelectedIndex = index;
				DisplayExportFormat = PdfPrinters.Any();
			}

			if (Provider is IAdditionalFiles additionalFilesProvider)
			{
				AdditionalFiles = additionalFilesProvider.Files;
			}
		}

		public ICommand HelpMessageCommand { get; }
		private void OnHelpMessageCommandExecuted(SheetsWindow window)
		{
			if (window is null)
			{
				return;
			}

			if (!(Provider is IPrinters printers))
			{
				return;
			}

			System.Windows.MessageBox.Show(printers.HelpMessage(), Resources.MethodPrintHelpTitle, System.Windows.MessageBoxButton.OK);
		}

		public ICommand AddAdditionalFilesCommand { get; }
		private void OnAddAdditionalFilesCommandExecuted(SheetsWindow window)
		{
			if (window is null)
			{
				return;
			}

			if (!(Provider is IAdditionalFiles additionalFilesProvider))
			{
				return;
			}

			additionalFilesProvider.AddFiles();
		}

		public ICommand RemoveAdditionalFilesCommand { get; }
		private void OnRemoveAdditionalFilesCommandExecuted(SheetsWindow window)
		{
			if (window is null)
			{
				return;
			}

			if (!(Provider is IAdditionalFiles additionalFilesProvider))
			{
				return;
			}

			additionalFilesProvider.RemoveFiles(SelectedAdditionalFile);
		}

		public ICommand RemoveAllAdditionalFilesCommand { get; }
		private void OnRemoveAllAdditionalFilesCommandExecuted(SheetsWindow window)
		{
			if (window is null)
			{
				return;
			}

			if (!(Provider is IAdditionalFiles additionalFilesProvider))
			{
				return;
			}

			additionalFilesProvider.ClearFiles();
		}

		private async Task CollectSheetData(IProvider provider, CancellationToken cancellationToken, bool fillSelection = false, bool forceUpdateTree = false)
		{
			using (new LogStopwatch(nameof(CollectSheetData)))
			{
				if (_init)
				{
					return;
				}

				_init = true;

				try
				{
					ShowProgress(true);

					if (Provider is ICategories category)
					{
						// A category provider forces a tree update unless the returned index
						// differs from the current one. In that case, setting
						// CategoriesSelectedIndex already rebuilds the tree through
						// UpdateCategories. For example, with a current index of 0, a returned 2
						// gives one rebuild from the setter, while a returned 0 or -1 gives one
						// rebuild below.
						forceUpdateTree = true;
						int index = await category.InitCategory(_progress, fillSelection, cancellationToken);

						if (index != -1)
						{
							Categories = category.Categories;
							DisplaySelectSheetsToExportLabel = !category.IsSheetSetCategorySelected;

							if (CategoriesSelectedIndex != index)
							{
								CategoriesSelectedIndex = index;
								forceUpdateTree = false;
							}
						}
					}
					else
					{
						DisplaySelectSheetsToExportLabel = true;
					}

					if (forceUpdateTree)
					{
						provider.UpdateSheets();
					}

					// Skipped when an exception is thrown; the window is closed instead.
					ShowProgress(false);
				}
				catch (Exception e)
				{
					Log.WriteError(nameof(CollectSheetData), e);
					CaughtException = e;
					_window.Close();
				}
				finally
				{
					// Runs whether the collection finished, failed or was cancelled, and it
					// releases a ProceedLinkedDocs call that is waiting in WaitForCancel.
					_cancellationTokenSource = null;
					_cancelPerformedEvent?.Set();
				}
			}
		}

		private async Task ProceedLinkedDocs(bool value)
		{
			if (!(Provider is ILinkedDocuments linkedDoc) || !_init)
			{
				return;
			}

			// A live token source means a collection is still running, so it is cancelled and its
			// finally block awaited before starting over.
			if (_cancellationTokenSource != null)
			{
				_cancelPerformedEvent = new ManualResetEvent(false);
				_cancellationTokenSource.Cancel();
				await WaitForCancel();
			}

			_cancellationTokenSource = new CancellationTokenSource();
			linkedDoc.ProceedLinkedDocs(value);
			// _init must be cleared here, or the new CollectSheetData call would return at once.
			_init = false;
			CollectSheetData(Provider, _cancellationTokenSource.Token);
		}

		private async Task WaitForCancel()
		{
			await Task.Run(() =>
			{
				// Polls on a pool thread and logs each 500 ms timeout until the event is set, with
				// no upper bound on the wait.
				while (!_cancelPerformedEvent.WaitOne(500))
				{
					Log.Write("waiting for cancelPerformedEvent...");
				}
			});
		}

		/// <summary>
		/// While loading, the category list and tree are hidden and progress is reset to 0; hiding
		/// the progress shows both again.
		/// </summary>
		private void ShowProgress(bool show)
		{
			if (show)
			{
				CurrentProgress = 0;
				DisplayProgress = true;
				DisplayCategories = false;
				DisplayTreeView = false;
			}
			else
			{
				DisplayProgress = false;
				DisplayCategories = true;
				DisplayTreeView = true;
			}
		}

		private void UpdateExportFlags(PrinterInfo info)
		{
			if (!(Provider is IPrinters pdfPrinters))
			{
				return;
			}

			// ANDing with the mask clears the bits it lacks, and then the selected printer's flags
			// are ORed in, so flags from an earlier printer do not build up.
			const ExportParams.ExportFlags mask = unchecked((ExportParams.ExportFlags)(-1012));
			Provider.ExportParams.exportFlags &= mask;
			var exportFlags = pdfPrinters.GetExportFlagsByPrinterInfo(info);
			Provider.ExportParams.exportFlags |= exportFlags;
		}

		private void UpdateCategories(int position)
		{
			if (Provider is ICategories provider)
			{
				// position indexes Categories directly, and the tree is rebuilt on every call.
				provider.CategorySelected = provider.Categories[position];
				DisplaySelectSheetsToExportLabel = !provider.IsSheetSetCategorySelected;
				Provider.UpdateSheets();
			}
		}

		private void Sheets_OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) =>
			ProjectHasSheets = HostApp.IsSheetsSupportSupportAdditionalFiles(Provider.VisualSettings.HostID) ||
				Provider.Sheets.Any(s => s.Children.Any());
	}
}
