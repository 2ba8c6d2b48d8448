// vim.AppOp.ResourceGuard: no file of the tree holds it; written from its callers (Exec.cs, the
// apps' ResourceGuard.App.NewContext(...), LoadedProject's Guard) after prototype.ResourceGuard1.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;

namespace vim.AppOp
{
	/// <summary>
	/// A closable resource (the application, a project). Operations subscribe to it; closing it
	/// cancels their token and waits until they have all ended. Follows prototype.ResourceGuard1.
	/// </summary>
	public class ResourceGuard
	{
		public static ResourceGuard App { get; private set; } = new ResourceGuard(null, "App");

		public readonly string Name;
		private readonly TimeSpan closeTimeout;
		private IDisposable parent;
		private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
		private SemaphoreSlim semaphore;
		private readonly object mutex = new object();
		private int nextSubscriberId;
		private readonly Dictionary<int, string> subscribersMap = new Dictionary<int, string>();

		public int Subscribers { get { lock (mutex) return subscribersMap.Count; } }

		/// <summary>
		/// After the close the source is gone and an already cancelled token is returned.
		/// </summary>
		public CancellationToken Token { get { lock (mutex) return cancellationTokenSource?.Token ?? new CancellationToken(true); } }
		public bool IsClosing { get { lock (mutex) return semaphore != null; } }
		public bool IsClosed { get { lock (mutex) return cancellationTokenSource == null; } }
		/// <summary>Open and not closing: new work may start under it (020's cache workers ask).</summary>
		public bool IsReady => !IsClosed && !IsClosing;

		public ResourceGuard(ResourceGuard parentGuard, string name, TimeSpan closeTimeout)
		{
			Name = name;
			this.closeTimeout = closeTimeout;
			if (parentGuard != null)
			{
				// The child holds one subscription on its parent, and closes when the parent does.
				var (parentCanceled, subscription) = parentGuard.Subscribe(new Context(name));
				parent = subscription;
				if (subscription == null)
					Close().ConfigureAwait(false);
				else
					parentCanceled.Register(() => Close().ConfigureAwait(false));
			}
		}

		public ResourceGuard(ResourceGuard parentGuard, string name) : this(parentGuard, name, Timeout.InfiniteTimeSpan)
		{ }

		/// <summary>
		/// A context for an operation on this resource, cancelled when the resource closes (or
		/// when the given token is).
		/// </summary>
		public Context NewContext(string appOpName = null, CancellationToken token = default)
		{
			var own = Token;
			if (!token.CanBeCanceled)
				return new Context(appOpName, own);
			return new Context(appOpName, CancellationTokenSource.CreateLinkedTokenSource(own, token).Token);
		}

		public (CancellationToken, IDisposable) Subscribe(Context ctx)
		{
			int subscriberId;
			lock (mutex)
			{
				if (semaphore != null || cancellationTokenSource == null)
					return (cancellationTokenSource?.Token ?? new CancellationToken(true), null);
				subscriberId = nextSubscriberId++;
				subscribersMap[subscriberId] = ctx.AppOpName;
				return (cancellationTokenSource.Token, new Subscription(this, subscriberId));
			}
		}

		public async Task Close()
		{
			SemaphoreSlim wait;
			lock (mutex)
			{
				if (semaphore != null || cancellationTokenSource == null) return;
				semaphore = wait = new SemaphoreSlim(subscribersMap.Count == 0 ? 1 : 0);
			}
			try
			{
				cancellationTokenSource.Cancel();
			}
			catch (Exception e)
			{
				Log.Write(e.ToString());
			}
			Log.Write($"Resource '{Name}' Closing");
			if (!await wait.WaitAsync(closeTimeout).ConfigureAwait(false))
				Log.Write($"Resource '{Name}' closed after timeout {closeTimeout}");
			lock (mutex)
			{
				parent?.Dispose();
				parent = null;
				cancellationTokenSource.Dispose();
				cancellationTokenSource = null;
				semaphore.Dispose();
				semaphore = null;
			}
			Log.Write($"Resource '{Name}' Closed");
		}

		/// <summary>
		/// Closes the application resource and opens a new one.
		/// </summary>
		public static async Task RestartApp()
		{
			var old = App;
			await old.Close().ConfigureAwait(false);
			App = new ResourceGuard(null, old.Name, old.closeTimeout);
		}

		/// <summary>
		/// Ties this resource to another one while an operation needs both (the viewer's project
		/// duplication under the loaded project): holds one subscription on it and closes this one
		/// when it closes, as a parent would; disposing the link lets the other go again.
		/// </summary>
		public IDisposable Link(ResourceGuard other)
		{
			var (otherCanceled, subscription) = other.Subscribe(new Context(Name));
			if (subscription == null)
			{
				Close().ConfigureAwait(false);
				return new Subscription(null, 0); // the other is closing: nothing to hold
			}
			var registration = otherCanceled.Register(() => Close().ConfigureAwait(false));
			return new Links(registration, subscription);
		}

		/// <summary>The process is ending: the resource's operations are cancelled, none is waited for.</summary>
		public void Terminate()
		{
			CancellationTokenSource cts;
			lock (mutex)
				cts = cancellationTokenSource;
			cts?.Cancel();
		}

		private class Links : IDisposable
		{
			private CancellationTokenRegistration registration;
			private readonly IDisposable subscription;

			public Links(CancellationTokenRegistration registration, IDisposable subscription)
			{
				this.registration = registration;
				this.subscription = subscription;
			}

			public void Dispose()
			{
				registration.Dispose();
				subscription.Dispose();
			}
		}

		private void Unsubscribe(int subscriberId)
		{
			lock (mutex)
			{
				subscribersMap.Remove(subscriberId);
				if (subscribersMap.Count == 0)
					semaphore?.Release();
			}
		}

		private class Subscription : IDisposable
		{
			private ResourceGuard THIS;
			private readonly int subscriberId;

			public Subscription(ResourceGuard THIS, int subscriberId)
			{
				this.THIS = THIS;
				this.subscriberId = subscriberId;
			}

			public void Dispose()
			{
				Interlocked.Exchange(ref THIS, null)?.Unsubscribe(subscriberId);
			}
		}
	}
}
