/*
 * Runs the resolver's routine as a Unity coroutine on the given MonoBehaviour. Dispose stops that
 * coroutine before the base class disposes the process.
 */
using System.Collections;
using UnityEngine;

namespace async
{
	public sealed class UnityProcessRuner : ProcessStateResolver
	{
		private readonly MonoBehaviour holder;
		private Coroutine coroutine;

		public UnityProcessRuner(MonoBehaviour component, IEnumerableProcess process) : base(process)
		{
			this.holder = component;
		}

		public override void Dispose()
		{
			// The coroutine is null when Run was never called.
			if (null != this.coroutine)
			{
				this.holder.StopCoroutine(this.coroutine);
			}
			this.coroutine = null;

			base.Dispose();
		}

		protected override void Run(IEnumerator routine)
		{
			this.coroutine = this.holder.StartCoroutine(routine);
		}
	}
}
