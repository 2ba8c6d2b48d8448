/*
 * Process-wide stack of EventHandler callbacks that run when the app domain unloads or the process
 * exits. The static constructor creates the lock and then the single instance, whose constructor
 * subscribes SingletonDomainUnload to both events. AddHandler pushes handlers under the lock. At
 * unload they run in stack order, so the handler added last runs first.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Collections;

namespace ModuleLoading
{
	internal class ModuleUninitializer : Stack
	{
		internal static ModuleUninitializer _ModuleUninitializer;

		/// <summary>
		/// One lock guards pushes and the unload walk, so a handler cannot be added while the stack
		/// is being enumerated.
		/// </summary>
		static private object @lock;

		[SecuritySafeCritical]
		internal void AddHandler(EventHandler handler)
		{
			bool flag = false;
			System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
				// The lock is taken with a ref flag, so the finally releases it only if Enter
				// actually got it.
				System.Threading.Monitor.Enter(@lock, ref flag);
				// The delegate is prepared now, so invoking it during unload needs no further
				// preparation.
				System.Runtime.CompilerServices.RuntimeHelpers.PrepareDelegate(handler);
				base.Push(handler);
			}
			finally
			{
				if (flag)
				{
					System.Threading.Monitor.Exit(@lock);
				}
			}
		}

		[SecurityCritical]
		static ModuleUninitializer()
		{
			// The lock is created before the instance, so it exists before any AddHandler call.
			@lock = new object();
			_ModuleUninitializer = new ModuleUninitializer();
		}

		[SecuritySafeCritical]
		private ModuleUninitializer()
		{
			EventHandler eventHandler = SingletonDomainUnload;
			AppDomain.CurrentDomain.DomainUnload += eventHandler;
			AppDomain.CurrentDomain.ProcessExit += eventHandler;
		}

		[SecurityCritical]
		[PrePrepareMethod]
		private void SingletonDomainUnload(object source, EventArgs arguments)
		{
			bool flag = false;
			System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
				System.Threading.Monitor.Enter(@lock, ref flag);
				// Stack enumeration goes from top to bottom; with handlers pushed A then B, B is
				// invoked before A.
				IEnumerator enumerator = GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						((EventHandler)enumerator.Current).Invoke(source, arguments);
					}
				}
				finally
				{
					// The enumerator is disposed only if it implements IDisposable.
					IDisposable disposable = enumerator as IDisposable;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
			}
			finally
			{
				if (flag)
				{
					System.Threading.Monitor.Exit(@lock);
				}
			}
		}
	}
}
