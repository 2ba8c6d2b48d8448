/*
 * Runs one background worker thread that feeds queued jobs to a native plot/PDF library through
 * P/Invoke. A job either renders a preview of a sheet's first page or converts that page to a PDF
 * plus a thumbnail, and both kinds save the page text through SheetText. Callers reach a lazily
 * created singleton through Instance and enqueue closures. The worker initialises the library and
 * loads fonts before each task, then deinitialises it afterwards. When the queue drains, a
 * callback registered through WaitUntilFinished is posted to the WPF dispatcher. Every path string
 * passes through one shared unmanaged buffer, so native calls rely on running one at a time on the
 * worker thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using DorviLin;
using vim;

namespace BribeRo
{
	public class VectorSheetPreviewGenerator
	{
		/// <summary>
		/// Native return codes are compared only against Success (0); the other members name codes
		/// 1 to 4.
		/// </summary>
		public enum OpenResultCode
		{
			Success = 0,
			InvalidFileName,
			ErrorWhileOpenFile,
			ErrorWhileReadFile,
			ErrorWhileProcessing,
		}

		private const string PDFRenderPlugin = "PDFRenderPlugin.dll";
		private const string PlotLib7Dll = "plot_lib7.dll";

		private Thread thread;
		private bool threadRun = false;
		/// <summary>
		/// Set only after an access violation, so that CloseLib is not called into a library that
		/// may be corrupted.
		/// </summary>
		private bool emergencyStop = false;
		private readonly string assemblyPath;

		private static VectorSheetPreviewGenerator _instance = null;

		private delegate int GetClockTickDelegate();
		private delegate int ConvertRTLDelegate(IntPtr pSrcBytes, [In, Out] ref int dataBytesLen);
		private delegate void LogFuncDelegate(bool error, IntPtr pStr);

		/// <summary>
		/// Dummy always returns 0 and fills the clock-tick slot of Lib_Init.
		/// </summary>
		private static readonly GetClockTickDelegate dummyDelegate = Dummy;
		private static readonly LogFuncDelegate logDelegate = Log;

		static int previewWidth = 224;
		static int previewHeight = 175;
		/// <summary>
		/// Size of the shared string buffer: strings may take at most 31999 UTF-8 bytes plus the
		/// terminating zero.
		/// </summary>
		private static int bufSize = 32000;

		[DllImport(PDFRenderPlugin)]
		private static extern int Lib_Init(int previewWidth, int previewHeight, GetClockTickDelegate unused,
			ConvertRTLDelegate unused2, LogFuncDelegate logFunc);

		[DllImport(PDFRenderPlugin)]
		private static extern int Lib_Deinit();

		[DllImport(PDFRenderPlugin)]
		private static extern int Lib_OpenPage(IntPtr handle, int pageNumber, [In, Out] ref IntPtr pageHandle);

		[DllImport(PDFRenderPlugin)]
		private static extern int Lib_ClosePage(IntPtr handle);

		[DllImport(PDFRenderPlugin)]
		private static extern int Lib_CloseDocument(IntPtr handle);

		[DllImport(PDFRenderPlugin, EntryPoint = "Lib_Parse_CStr")]
		private static extern int Lib_Parse_CStr(IntPtr pathStrHandle, [In, Out] ref IntPtr handle, [In, Out] ref int pagesCount, [In, Out] ref int docType);
        
		[DllImport(PDFRenderPlugin, EntryPoint = "Lib_RenderPreview_CStr")]
		private static extern int Lib_RenderPreview_CStr(IntPtr pageHandle, IntPtr pathStrHandle);

		[DllImport(PDFRenderPlugin, EntryPoint = "Lib_LoadFontFromFile_CStr")]
		private static extern int Lib_LoadFontFromFile_CStr(IntPtr pathStrHandle);

		[DllImport(PDFRenderPlugin)]
		private static extern int Lib_CreateDocument([In, Out] ref IntPtr handle);

		[DllImport(PDFRenderPlugin, EntryPoint = "Lib_ImportPage_CStr")]
		private static extern int Lib_ImportPage_CStr(IntPtr handleDst, int dstPageIdx, IntPtr handleSrcDoc, IntPtr handleSrcDwfPage, IntPtr srcPath, int srcPageIdx, int rotation, [In, Out] ref int pageIdx);

		[DllImport(PDFRenderPlugin, EntryPoint = "Lib_SaveDocument_CStr")]
		private static extern int Lib_SaveDocument_CStr(IntPtr handle, IntPtr fileName);

        /// <summary>
        /// GetPageText calls this with a null buffer and -1 first to learn the size, then again
        /// with a buffer of that size.
        /// </summary>
        [DllImport(PlotLib7Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PLOT_GetPageTextUTF8(IntPtr hpage, IntPtr text_utf8, int buf_size); // total buf sized (+trailing zero)
		
		/// <summary>
		/// Allocated in the constructor, freed in Close, and overwritten by every
		/// MarshalStringToNative call.
		/// </summary>
		private IntPtr HandleStringBuffer { get; }

		/// <summary>
		/// Creation is not locked, and creating the instance starts the worker thread. After Close
		/// the same instance is still returned, and threadAddTask drops its tasks.
		/// </summary>
		public static VectorSheetPreviewGenerator Instance => _instance ?? (_instance = new VectorSheetPreviewGenerator());

		public static void CloseInstance()
		{
			if (_instance != null)
			{
				_instance.Close();
			}
		}

		public static void CancelInstance()
		{
			if (_instance != null)
			{
				_instance.Cancel();
			}
		}

		/// <summary>
		/// With no instance, the callback runs at once on the caller's thread. With a running
		/// worker, it replaces any earlier pending callback, and the worker posts it to the
		/// dispatcher once the queue is empty. When the thread has stopped, the callback is neither
		/// stored nor run.
		/// </summary>
		public static void WaitUntilFinished(Action callback)
		{
			if (_instance == null)
			{
				callback();
				return;
			}

			if (_instance.threadRun)
			{
				Interlocked.Exchange(ref _instance.callbackAfterWait, callback);
				_instance.threadNewTaskEvent.Set();
			}
		}

		/// <summary>
		/// Drops queued tasks that have not started, while a running task still finishes.
		/// Signalling lets the worker reach the empty-queue branch and post a pending callback.
		/// </summary>
		private void Cancel()
		{
			if (threadRun)
			{
				lock (tasksList)
				{
					tasksList.Clear();
				}

				_instance.threadNewTaskEvent.Set();
			}
		}

		private readonly Queue<Action> tasksList = new Queue<Action>();
		private readonly AutoResetEvent threadNewTaskEvent = new AutoResetEvent(false);

		private VectorSheetPreviewGenerator()
		{
			assemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
			HandleStringBuffer = Marshal.AllocHGlobal(bufSize);
			threadStart();
		}

		/// <summary>
		/// The thread is joined before the buffer is freed, so no task can still be writing strings
		/// into it.
		/// </summary>
		public void Close()
		{
			threadStop();
			Marshal.FreeHGlobal(HandleStringBuffer);
		}

		/// <summary>
		/// The size includes the trailing zero, so a result of 1 or less means no text. The array
		/// is pinned while native code writes into it, and the trailing zero becomes a space.
		/// Example: text "AB" gives size 3, bytes 'A','B',0, and the method returns 'A','B',' '.
		/// </summary>
		private byte[] GetPageText(IntPtr pageHandle)
		{
			int textLength = PLOT_GetPageTextUTF8(pageHandle, IntPtr.Zero, -1);
			if (textLength <= 1) return Array.Empty<byte>();

			byte[] textRet = new byte[textLength];
			GCHandle managedBuf = GCHandle.Alloc(textRet, GCHandleType.Pinned);
			PLOT_GetPageTextUTF8(pageHandle, managedBuf.AddrOfPinnedObject(), textRet.Length);
			if (textRet[textRet.Length - 1] == 0) textRet[textRet.Length - 1] = (byte)' ';
			managedBuf.Free();
			return textRet;
		}

		/// <summary>
		/// Only page 0 is rendered. The text is read before the page is closed, and the document is
		/// closed whether or not the page opened.
		/// </summary>
		public void AddToQueueMakePreview(string pathDwfx, string pathPreview, string pathMeta)
		{
			threadAddTask(() =>
			{
				IntPtr handle = IntPtr.Zero;
				int pagesCount = 0, docType = 0;

				int resultCode = Lib_Parse_CStr(MarshalStringToNative(pathDwfx), ref handle, ref pagesCount, ref docType);
				if (resultCode == (int)OpenResultCode.Success)
				{
					IntPtr pageHandle = IntPtr.Zero;
					resultCode = Lib_OpenPage(handle, 0, ref pageHandle);
					if (resultCode != (int)OpenResultCode.Success)
					{
						SLog.Write("Error during open page '{0}'", pathDwfx);
					}
					else
					{
						resultCode = Lib_RenderPreview_CStr(pageHandle, MarshalStringToNative(pathPreview));
						if (resultCode != (int)OpenResultCode.Success)
						{
							SLog.Write("Error during render preview '{0}'", pathDwfx);
						}
						
						// Text is still extracted and saved when rendering failed.
						byte[] textRet = GetPageText(pageHandle);
						Lib_ClosePage(pageHandle);
						if (textRet.Length > 0)
						{
							SheetText.StoreToFile(pathMeta, textRet);
						}
					}

					Lib_CloseDocument(handle);
				}
				else
				{
					SLog.Write("Error {0} during load '{1}'", resultCode, pathDwfx);
				}
			});
		}

		/// <summary>
		/// Each step runs only after the previous one returns Success: parse, open page 0, create
		/// PDF, import page, save. The thumbnail and text come only after a successful save.
		/// </summary>
		public void AddToQueueConvertToPdf(string pathDwf, string pathPdf, string thumbPath, string pathMeta)
		{
			threadAddTask(() =>
			{
				IntPtr handle = IntPtr.Zero;
				int pagesCount = 0, docType = 0;

				IntPtr pathStrHandle = MarshalStringToNative(pathDwf);
				int resultCode = Lib_Parse_CStr(pathStrHandle, ref handle, ref pagesCount, ref docType);
				if (resultCode == (int)OpenResultCode.Success)
				{
					IntPtr pageHandle = IntPtr.Zero;
					resultCode = Lib_OpenPage(handle, 0, ref pageHandle);
					if (resultCode == (int)OpenResultCode.Success)
					{
						IntPtr handlePdf = IntPtr.Zero;
						resultCode = Lib_CreateDocument(ref handlePdf);
						if (resultCode == (int)OpenResultCode.Success)
						{
							int pageIdx = 0;
							// pathStrHandle still holds pathDwf here because no other string has
							// been marshalled since it was written. The later
							// MarshalStringToNative calls overwrite it.
							resultCode = Lib_ImportPage_CStr(handlePdf, 0, handle, pageHandle,
								pathStrHandle, 0, 0, ref pageIdx);
							if (resultCode == (int)OpenResultCode.Success)
							{
								resultCode = Lib_SaveDocument_CStr(handlePdf, MarshalStringToNative(pathPdf));
								if (resultCode == (int)OpenResultCode.Success)
								{
									// Generate thumb
									resultCode = Lib_RenderPreview_CStr(pageHandle, MarshalStringToNative(thumbPath));
									if (resultCode != (int) OpenResultCode.Success)
									{
										SLog.Write("Error during render preview '{0}'", pathDwf);
									}

									byte[] textRet = GetPageText(pageHandle);
									if(textRet.Length > 0)
									{
										SheetText.StoreToFile(pathMeta, textRet);
									}
								}
								else
								{
									SLog.Write("Error during save pdf document {0}", pathPdf);
								}
							}
							else
							{
								SLog.Write("Error during import page '{0}'", pathDwf);
							}
						}
						else
						{
							SLog.Write("Error during create pdf doc");
						}

						// The page is closed after the PDF steps, whichever of them failed.
						Lib_ClosePage(pageHandle);
					}
					else
					{
						SLog.Write("Error during open page '{0}'", pathDwf);
					}

					Lib_CloseDocument(handle);
				}
				else
				{
					SLog.Write("Error {0} during load '{1}'", resultCode, pathDwf);
				}
			});
		}

		/// <summary>
		/// Loads two font files from the assembly's folder. A non-zero return is logged, not
		/// thrown, and exceptions such as an oversized path are logged too.
		/// </summary>
		private void LoadFonts()
		{
			try
			{
				var fontPath = Path.Combine(assemblyPath, "NotoSansUI-Regular.ttf");
				if (Lib_LoadFontFromFile_CStr(MarshalStringToNative(fontPath)) != 0)
				{
					SLog.Write("Error during load font");
				}

				fontPath = Path.Combine(assemblyPath, "NotoSansCJK-Regular.ttc");
				if (Lib_LoadFontFromFile_CStr(MarshalStringToNative(fontPath)) != 0)
				{
					SLog.Write("Error during load font");
				}
			}
			catch (Exception ex)
			{
				SLog.Write("Exception: {0}", ex.ToString());
			}
		}

		/// <summary>
		/// Encodes the string as UTF-8 and writes it into the shared buffer followed by a zero
		/// byte, returning the same pointer each time. Example: "abc" fills bytes 0 to 2 and byte 3
		/// is set to 0. Any earlier string returned by this method is overwritten.
		/// </summary>
		private IntPtr MarshalStringToNative(string str)
		{
			if (str == null)
			{
				throw new ArgumentNullException();
			}

			byte[] byteArray = Encoding.UTF8.GetBytes(str);
			if (byteArray.Length > bufSize - 1)
			{
				throw new Exception("String size is too large");
			}

			Marshal.Copy(byteArray, 0, HandleStringBuffer, byteArray.Length);
			Marshal.WriteByte(HandleStringBuffer + byteArray.Length, 0);
			return HandleStringBuffer;
		}

		/// <summary>
		/// The error flag is ignored; the native text is read as an ANSI string.
		/// </summary>
		static void Log(bool error, IntPtr pStr)
		{
			SLog.Write("plot_lib: {0}", Marshal.PtrToStringAnsi(pStr));
		}

		/// <summary>
		/// A failure is rethrown so that threadExecuteTask skips the task. Fonts are loaded after
		/// every successful init, since the library is deinitialised after each task.
		/// </summary>
		private void InitLib()
		{
			try
			{
				// The delegates passed here are held in static fields, so they stay valid after
				// the call.
				if (Lib_Init(previewWidth, previewHeight, dummyDelegate, null, logDelegate) != 0)
				{
					throw new Exception("Error during init");
				}
			}
			catch (Exception ex)
			{
				SLog.Write("Exeption at InitLib : " + ex.ToString());
				throw;
			}

			LoadFonts();
		}
		private void CloseLib()
		{
			Lib_Deinit();
		}

		/// <summary>
		/// The task is enqueued under the queue lock and then the event is set. An AutoResetEvent
		/// releases the waiting worker once.
		/// </summary>
		private void threadAddTask(Action func)
		{
			if (!threadRun)
			{
				SLog.Write("Trying to add task while already closed");
				return;
			}

			lock (tasksList)
			{
				tasksList.Enqueue(func);
			}

			threadNewTaskEvent.Set();
		}

		/// <summary>
		/// Each pass takes at most one task. With none, the worker either posts the pending
		/// callback and loops again, or blocks on the event.
		/// </summary>
		private void threadLoop()
		{
			while (threadRun)
			{
				Action task = null;
				lock (tasksList)
				{
					task = (tasksList.Count > 0) ? tasksList.Dequeue() : null;
				}

				if (task != null)
				{
					threadExecuteTask(task);
				}
				else
				{
					Action callbackAfter = null;
					bool hasTask;
					lock (tasksList)
					{
						hasTask = tasksList.Count > 0;
						// The count check and the callback swap share one lock, so the callback is
						// taken only if the queue is empty at that moment. A task queued meanwhile
						// runs first.
						if (!hasTask) callbackAfter = Interlocked.Exchange(ref callbackAfterWait, null);
					}
					if (callbackAfter != null)
					{
						Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, callbackAfter);
					}
					else if (!hasTask)
					{
						// Woken by threadAddTask, WaitUntilFinished, Cancel or threadStop.
						threadNewTaskEvent.WaitOne();
					}
				}
			}
		}

		/// <summary>
		/// If init fails, the task is dropped without running it or calling CloseLib. An access
		/// violation stops the loop, skips CloseLib and asks the application to exit with -1 on the
		/// UI thread. Other exceptions are logged and the library is still deinitialised.
		/// </summary>
		private void threadExecuteTask(Action task)
		{
			try
			{
				InitLib();
			}
			catch (Exception)
			{
				return;
			}

			try
			{
				task();
			}
			catch (AccessViolationException ex)
			{
				SLog.Write("Exception: {0}", ex.ToString());
				threadRun = false;
				emergencyStop = true;

				// exit application
				Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => App.OpAppExit(-1)));
			}
			catch (Exception ex)
			{
				SLog.Write("Exception: {0}", ex.ToString());
			}
			finally
			{
				if (!emergencyStop) CloseLib();
			}
		}

		private static int Dummy()
		{
			return 0;
		}
		

		private void threadMain()
		{
			threadLoop();
		}

		/// <summary>
		/// threadRun is set before Start so the loop's first check passes; a background thread does
		/// not keep the process alive.
		/// </summary>
		private void threadStart()
		{
			thread = new Thread(threadMain);
			threadRun = true;
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// Clearing the flag and then signalling wakes a waiting loop so it can exit; Join waits
		/// for any running task to finish. The event is closed only after the thread has ended.
		/// </summary>
		private void threadStop()
		{
			if (threadRun)
			{
				threadRun = false;
				threadNewTaskEvent.Set();
				thread.Join();
				thread = null;
				threadNewTaskEvent.Close();
			}
		}

		/// <summary>
		/// Holds at most one pending callback, swapped in and out with Interlocked.Exchange.
		/// </summary>
		private System.Action callbackAfterWait;
	}
}
