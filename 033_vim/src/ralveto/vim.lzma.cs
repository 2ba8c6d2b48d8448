/*
 * Runs LZMA2 file compression and decompression through a native library, picks the entry point by
 * runtime, and maps native status codes to ResultInfo. Lzma2Compress is synchronous and uses a
 * queue of wait handles so that only one compression runs at a time. RequestLzma2Uncompress works
 * in the background. On IL2CPP or iOS/Android it joins a shared task queue that pool threads work
 * through in order, and each task's end starts the next. Elsewhere each request runs on its own
 * pool thread. Progress callbacks report fractions to a ProgressAsyncInterface and turn its cancel
 * flag into a non-zero return.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using amazon.lib;
namespace ralveto
{	public static class LZMA
	{	const string LibraryPath = "lzmalib";
		public delegate int Compress(IntPtr inHandle, IntPtr outHandle, int threads, CompressProgress progress);
		/// <summary>
		/// Receives the bytes read and written so far; CompressTask.compressProgressEvent returns 0
		/// to go on and 1 once cancellation is requested.
		/// </summary>
		public delegate int CompressProgress(ulong inSize, ulong outSize);
		public delegate int Uncompress(IntPtr inHandle, IntPtr outHandle, CompressProgress progress);
		
		/// <summary>
		/// Under IL2CPP on iOS, lzma2Compress and lzma2Uncompress call compressIOS and
		/// uncompressIOS instead of the imported functions, so these must be set before such a call
		/// or invoking them throws NullReferenceException.
		/// </summary>
		public static Compress compressIOS;
		/// <summary>
		/// When set, the IL2CPP path gives this static callback to native code and parks the
		/// caller's callback in curProgressCompress, a single static that holds only the latest
		/// caller's callback.
		/// </summary>
		public static CompressProgress unityProgressCompress;
		public static CompressProgress curProgressCompress;
		public static Uncompress uncompressIOS;
		public static CompressProgress unityProgressUncompress;
		public static CompressProgress curProgressUncompress;

		/// <summary>
		/// The plain entry points are used outside IL2CPP with the managed progress delegate; the
		/// _H variants are used under IL2CPP on platforms other than iOS.
		/// </summary>
		[DllImport(LibraryPath, EntryPoint = "Lzma2FileCompress")]
		private static extern int Lzma2FileCompress(IntPtr inHandle, IntPtr outHandle, int threads, CompressProgress progress);
		[DllImport(LibraryPath, EntryPoint = "Lzma2FileUncompress")]
		private static extern int Lzma2FileUncompress(IntPtr inHandle, IntPtr outHandle, CompressProgress progress);
		[DllImport(LibraryPath, EntryPoint = "Lzma2FileCompress_H")]
		private static extern int Lzma2FileCompress_H(IntPtr inHandle, IntPtr outHandle, int threads, CompressProgress progress);
		[DllImport(LibraryPath, EntryPoint = "Lzma2FileUncompress_H")]
		private static extern int Lzma2FileUncompress_H(IntPtr inHandle, IntPtr outHandle, CompressProgress progress);
		
		/// <summary>
		/// Codes 13 to 15 have no name, so LzmaResult2ResultInfo sends them, like any other unknown
		/// code, to its default branch.
		/// </summary>
		enum LzmaResult{
			OK = 0,
			ERROR_DATA = 1,
			ERROR_MEM = 2,
			ERROR_CRC = 3,
			ERROR_UNSUPPORTED = 4,
			ERROR_PARAM = 5,
			ERROR_INPUT_EOF = 6,
			ERROR_OUTPUT_EOF = 7,
			ERROR_READ = 8,
			ERROR_WRITE = 9,
			ERROR_PROGRESS = 10,
			ERROR_FAIL = 11,
			ERROR_THREAD = 12,
			ERROR_ARCHIVE = 16,
			ERROR_NO_ARCHIVE = 17
		}

		/// <summary>
		/// Works only when the runtime is known and not Unity, or is Mac; otherwise it returns
		/// UnexpectedError without opening the files. Exceptions that escape Utils.TryIO are
		/// returned as a ResultInfo, not thrown.
		/// </summary>
		public static ResultInfo Lzma2Compress(string fromFilePath, string toFilePath, CompressProgress progress = null)
		{	if(vim.HostApp.runtime != vim.HostApp.Runtime.Unknown && vim.HostApp.runtime != vim.HostApp.Runtime.Unity || vim.HostApp.runtime == vim.HostApp.Runtime.Mac)
			{	var waitHandler = new System.Threading.AutoResetEvent(false);
				bool needWait = false;
				// The first caller finds only its own handle and goes ahead; each later caller
				// blocks until a finishing caller signals the handle now at the head, giving
				// first-come order.
				lock(compressQueue){
					compressQueue.Add(waitHandler);
					needWait = compressQueue.Count > 1;
				}
				if(needWait) waitHandler.WaitOne();
				try{
					ResultInfo res = ResultInfo.Ok;
					Utils.TryIO(() =>
					{	using(var inFile = new FileStream(fromFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)){
							using(var outFile = new FileStream(toFilePath, FileMode.Create, FileAccess.Write)){
								res = lzma2Compress(inFile, outFile, progress);
							}
						}
					}, "lzma2Compress");
					return res;
				}catch(Exception exp){
					return ResultInfo.FromException(exp);
				}finally{
					// Being in finally, this wakes the next queued caller even when compression
					// throws; skipping it would leave that caller blocked in WaitOne.
					lock(compressQueue){
						compressQueue.Remove(waitHandler);
						if(compressQueue.Count > 0)
							compressQueue[0].Set();
					}
				}
			}else return new ResultInfo(Result.UnexpectedError);
		}
		private static List<System.Threading.AutoResetEvent> compressQueue = new List<System.Threading.AutoResetEvent>();

		/// <summary>
		/// Queue for the IL2CPP and iOS/Android path; index 0 is the task running or about to run,
		/// and a task counts as started once its compressProgress is non-null.
		/// </summary>
		private static List<CompressTask> complessTasks = new List<CompressTask>();
		/// <summary>
		/// Returns at once; answer gets the result later, on the worker thread or, with
		/// answerInMainThread, through vim.MainThreadActions.
		/// </summary>
		public static void RequestLzma2Uncompress(string fromFilePath, string toFilePath, Action<ResultInfo> answer = null, ProgressAsyncInterface progress = null, bool answerInMainThread = false)
		{	var task = new CompressTask(false, fromFilePath, toFilePath, answer, progress, answerInMainThread);
			if(vim.HostApp.isIL2CPP || vim.HostApp.IsRuntimeIOSorAndroid)//mono утекает память в этом случае
				task.start();
			else
				System.Threading.ThreadPool.QueueUserWorkItem(_state =>
				{	task.compressProgress = new CompressProgress(task.compressProgressEvent);
					task.doAnswer(task.exec());
				});
		}
		
		private class CompressTask
		{	private bool compress;
			private string fromFilePath;
			private string toFilePath;
			private Action<ResultInfo> answer;
			private ProgressAsyncInterface progress;
			private bool answerInMainThread;
			/// <summary>
			/// Doubles as the queue's started marker; keeping it in a field also keeps the delegate
			/// referenced while native code may call it.
			/// </summary>
			public CompressProgress compressProgress;
			/// <summary>
			/// Starting at -1 makes the first callback report, since any fraction from 0 up differs
			/// from it by more than 0.05.
			/// </summary>
			private float prevProgress = -1;
			private float fromFileLength;
			
			public CompressTask(bool compress, string fromFilePath, string toFilePath, Action<ResultInfo> answer, ProgressAsyncInterface progress, bool answerInMainThread){
				this.compress = compress;
				this.fromFilePath = fromFilePath;
				this.toFilePath = toFilePath;
				this.answer = answer;
				this.progress = progress;
				this.answerInMainThread = answerInMainThread;
				if(progress != null){
					progress.AddCancelRequestListener(cancelRequestListener);
				}
			}
			/// <summary>
			/// Only the task that makes the queue non-empty schedules a worker; later tasks are
			/// started by end of the task ahead of them.
			/// </summary>
			public void start(){
				lock(complessTasks){
					complessTasks.Add(this);
					if(complessTasks.Count == 1)
						System.Threading.ThreadPool.QueueUserWorkItem(_state => doTryNext());
				}
			}
			/// <summary>
			/// fromFileLength is recorded before the native call because compressProgressEvent
			/// divides by it; exceptions are logged and returned as a ResultInfo.
			/// </summary>
			public ResultInfo exec(){
				try{	
					using(var inFile = new FileStream(fromFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)){
						using(var outFile = new FileStream(toFilePath, FileMode.Create, FileAccess.Write)){
							fromFileLength = inFile.Length;
							ResultInfo res;
							if(compress){
								res = lzma2Compress(inFile, outFile, compressProgress);
							}else{
								res = lzma2Uncompress(inFile, outFile, compressProgress);
							}
							return res;
						}
					}
				}catch(Exception exp){	
					Log.Write(exp.ToString());
					return ResultInfo.FromException(exp);
				}
			}
			/// <summary>
			/// On the worker thread, exceptions from answer are logged and dropped so they do not
			/// escape the pool thread; the main-thread path queues the call unwrapped.
			/// </summary>
			public void doAnswer(ResultInfo res)
			{	if(answer != null){
					if(answerInMainThread)
						vim.MainThreadActions.Add(()=>answer(res));
					else{
						try{
							answer(res);
						}catch(Exception exp){
							Log.Write(exp.ToString());
						}
					}
				}
			}
			/// <summary>
			/// Claims the head under the lock but runs it outside, so other threads can enqueue or
			/// cancel during the native call.
			/// </summary>
			private void doTryNext()
			{	CompressTask task = null;
				lock(complessTasks){
					if(complessTasks.Count == 0) return;
					task = complessTasks[0];
					if(task.compressProgress != null) return;//этот task ключено рабоатет
					task.compressProgress = new CompressProgress(task.compressProgressEvent);
				}
				ResultInfo res = task.exec();
				task.end(res);
			}

			/// <summary>
			/// startNext is true only when this task was the head and others remain; a cancelled
			/// task removed from behind the head leaves the running head to start the next. The
			/// next task runs on this same thread after the answer is delivered.
			/// </summary>
			private void end(ResultInfo res){
				bool startNext = false;
				lock(complessTasks){
					startNext = complessTasks.Count > 1 && complessTasks[0] == this;
					complessTasks.Remove(this);
				}
				if(progress != null)
					progress.RemCancelRequestListener(cancelRequestListener);
				doAnswer(res);
				if(startNext)
					doTryNext();
			}
			
			/// <summary>
			/// Example: a 1000-byte input at inSize 60 gives 0.06, reported since it differs from
			/// -1; inSize 100 gives 0.1, only 0.04 away, so it is skipped. A zero-length input at
			/// inSize 0 gives NaN, which fails the comparison.
			/// </summary>
			public int compressProgressEvent(ulong inSize, ulong outSize)
			{	if(progress == null) return 0;
				if(progress.isCancelRequest()) return 1;
				float prog = (float)inSize / fromFileLength;
				if(Math.Abs(prevProgress - prog) > 0.05){
					prevProgress = prog;
					progress.set(prog);
				}
				return 0;
			}
			private void cancelRequestListener(){
				// Acts only when the flag is set, which is the case whenever the listener is
				// invoked through CancelRequest, since it sets the flag before raising the event.
				if(!progress.isCancelRequest()) return;
				lock(complessTasks){
					// Claiming compressProgress under the lock keeps doTryNext from starting this
					// task afterwards; a running task, or one not in the queue, is left to stop
					// through its callback.
					if(compressProgress != null || !complessTasks.Contains(this)) return;
					compressProgress = new CompressProgress(compressProgressEvent);
					// end runs later on a pool thread, outside this lock and the CancelRequest
					// caller, and delivers UserCancel through the usual answer path.
					System.Threading.ThreadPool.QueueUserWorkItem(_state => end(new ResultInfo(Result.UserCancel)));
				}
			}
		}

		/// <summary>
		/// OK returns early without logging; EOF and read/write codes become IOError, ERROR_MEM
		/// OutOfMemory, ERROR_PROGRESS UserCancel, the rest UnexpectedError. Named codes put the
		/// enum name in the message, such as Lzma error: ERROR_CRC, while an unknown code such as
		/// 13 shows the number.
		/// </summary>
		private static ResultInfo LzmaResult2ResultInfo(int _res)
		{	var res = (LzmaResult)_res;
			ResultInfo result = ResultInfo.Ok;
			switch(res){
				case LzmaResult.OK: return ResultInfo.Ok;
				case LzmaResult.ERROR_PROGRESS: result = new ResultInfo(Result.UserCancel); break;
				case LzmaResult.ERROR_INPUT_EOF:
				case LzmaResult.ERROR_OUTPUT_EOF:
				case LzmaResult.ERROR_READ:
				case LzmaResult.ERROR_WRITE: result = new ResultInfo(Result.IOError, string.Format("Lzma error: {0}", res)); break;
				case LzmaResult.ERROR_MEM: result = new ResultInfo(Result.OutOfMemory, string.Format("Lzma error: {0}", res)); break;
				case LzmaResult.ERROR_DATA:
				case LzmaResult.ERROR_CRC:
				case LzmaResult.ERROR_UNSUPPORTED:
				case LzmaResult.ERROR_PARAM:
				case LzmaResult.ERROR_FAIL:
				case LzmaResult.ERROR_THREAD:
				case LzmaResult.ERROR_ARCHIVE:
				case LzmaResult.ERROR_NO_ARCHIVE: result = new ResultInfo(Result.UnexpectedError, string.Format("Lzma error: {0}", res)); break;
				default: result = new ResultInfo(Result.UnexpectedError, string.Format("Lzma error: {0}", _res)); break;
			}
			Log.Write("Lzma ResultInfo: {0}, error {1}", result, _res);
			return result;
		}
		private static ResultInfo lzma2Compress(FileStream inFile, FileStream outFile, CompressProgress progress = null)
		{	int numThreads = Environment.ProcessorCount-1;
			if(numThreads < 1)
				numThreads = 1;
			if(numThreads > 15)
				numThreads = 15;
			int res = 0;
			if(vim.HostApp.isIL2CPP){
				if(unityProgressCompress != null){
					curProgressCompress = progress;
					if(vim.HostApp.IsRuntimeIOS)
						res = compressIOS(inFile.Handle, outFile.Handle, numThreads, unityProgressCompress);
					else
						res = Lzma2FileCompress_H(inFile.Handle, outFile.Handle, numThreads, unityProgressCompress);
				}else{
					// Without unityProgressCompress the IL2CPP call passes null, so the caller's
					// callback gets no progress and cannot cancel.
					if(vim.HostApp.IsRuntimeIOS)
						res = compressIOS(inFile.Handle, outFile.Handle, numThreads, null);
					else
						res = Lzma2FileCompress_H(inFile.Handle, outFile.Handle, numThreads, null);
				}
			}else{
				// Outside IL2CPP the caller's managed delegate goes straight to the native
				// function.
				res = Lzma2FileCompress(inFile.Handle, outFile.Handle, numThreads, progress);
			}
			return LzmaResult2ResultInfo(res);
		}
		private static ResultInfo lzma2Uncompress(FileStream inFile, FileStream outFile, CompressProgress progress = null)
		{	int res = 0;
			if(vim.HostApp.isIL2CPP){
				// Same dispatch as lzma2Compress, without a thread count.
				if(unityProgressUncompress != null){
					curProgressUncompress = progress;
					if(vim.HostApp.IsRuntimeIOS)
						res = uncompressIOS(inFile.Handle, outFile.Handle, unityProgressUncompress);
					else
						res = Lzma2FileUncompress_H(inFile.Handle, outFile.Handle, unityProgressUncompress);
				}else{
					if(vim.HostApp.IsRuntimeIOS)
						res = uncompressIOS(inFile.Handle, outFile.Handle, null);
					else
						res = Lzma2FileUncompress_H(inFile.Handle, outFile.Handle, null);
				}
			}else{
				res = Lzma2FileUncompress(inFile.Handle, outFile.Handle, progress);
			}
			return LzmaResult2ResultInfo(res);
		}
	}
}
