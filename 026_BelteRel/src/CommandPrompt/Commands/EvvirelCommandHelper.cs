/*
 * Extension helpers that attach an EvvirelCommandHandler to a System.CommandLine Command, so that
 * on invocation the handler reads up to four bound values and a cancellation token from the
 * InvocationContext and passes them to the caller's delegate. Each value is read first from a
 * descriptor that also acts as an IValueSource, and otherwise from the parse result as an argument
 * or option. The token links the context's own cancellation with an optional timeout token, so the
 * delegate stops when either one fires.
 */
using System;
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.Threading;
using System.Threading.Tasks;
using Scheduler.Tests.Common.CustomActions;

namespace BelteRel.CommandPrompt.Commands
{
	public static class EvvirelCommandHelper
	{
		public static void SetEvvirelHandler( this Command command, Func<CancellationToken, Task> handle, TimeSpan timeout )
		{
			command.Handler = new EvvirelCommandHandler( ( InvocationContext context ) =>
			{
				// The token is built inside the lambda, so each invocation gets its own timeout,
				// counted from when the command runs rather than from when the handler is set.
				var runtimeCancellationToken = context.GetRuntimeCancellationToken( timeout );

				return handle( runtimeCancellationToken );
			} );
		}

		public static void SetEvvirelHandler<T>( this Command command, Func<T, CancellationToken, Task> handle, IValueDescriptor<T> symbol, TimeSpan timeout )
		{
			command.Handler = new EvvirelCommandHandler( ( InvocationContext context ) =>
			{
				var value = GetValueForHandlerParameter( symbol, context );
				var runtimeCancellationToken = context.GetRuntimeCancellationToken( timeout );

				return handle( value, runtimeCancellationToken );
			} );
		}

		public static void SetEvvirelHandler<T1, T2>( this Command command, Func<T1, T2, CancellationToken, Task> handle, IValueDescriptor<T1> symbol1, IValueDescriptor<T2> symbol2, TimeSpan timeout )
		{
			command.Handler = new EvvirelCommandHandler( ( InvocationContext context ) =>
			{
				// Values are read in parameter order and passed in that order, so symbol1 feeds
				// the delegate's first parameter.
				var value1              = GetValueForHandlerParameter( symbol1, context );
				var value2              = GetValueForHandlerParameter( symbol2, context );
				var runtimeCancellationToken = context.GetRuntimeCancellationToken( timeout );

				return handle( value1, value2, runtimeCancellationToken );
			} );
		}

		public static void SetEvvirelHandler<T1, T2, T3>( this Command command, Func<T1, T2, T3, CancellationToken, Task> handle, IValueDescriptor<T1> symbol1, IValueDescriptor<T2> symbol2, IValueDescriptor<T3> symbol3, TimeSpan timeout )
		{
			command.Handler = new EvvirelCommandHandler( ( InvocationContext context ) =>
			{
				var value1              = GetValueForHandlerParameter( symbol1, context );
				var value2              = GetValueForHandlerParameter( symbol2, context );
				var value3              = GetValueForHandlerParameter( symbol3, context );
				var runtimeCancellationToken = context.GetRuntimeCancellationToken( timeout );

				return handle( value1, value2, value3, runtimeCancellationToken );
			} );
		}

		public static void SetEvvirelHandler<T1, T2, T3, T4>( this Command command, Func<T1, T2, T3, T4, CancellationToken, Task> handle, IValueDescriptor<T1> symbol1, IValueDescriptor<T2> symbol2, IValueDescriptor<T3> symbol3, IValueDescriptor<T4> symbol4, TimeSpan timeout )
		{
			command.Handler = new EvvirelCommandHandler( ( InvocationContext context ) =>
			{
				var value1              = GetValueForHandlerParameter( symbol1, context );
				var value2              = GetValueForHandlerParameter( symbol2, context );
				var value3              = GetValueForHandlerParameter( symbol3, context );
				var value4              = GetValueForHandlerParameter( symbol4, context );
				var runtimeCancellationToken = context.GetRuntimeCancellationToken( timeout );

				return handle( value1, value2, value3, value4, runtimeCancellationToken );
			} );
		}

		public static CancellationToken GetRuntimeCancellationToken( this InvocationContext context, TimeSpan defaultRuntimeTimeout )
		{
			var huntsmanCancellationToken = context.GetCancellationToken();
			var runtimeCancellationToken  = GetRuntimeCancellationToken( defaultRuntimeTimeout );

			// The linked token cancels when either input cancels. When the timeout token is
			// CancellationToken.None, only the context's cancellation can end the run.
			var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource( huntsmanCancellationToken, runtimeCancellationToken );
			return cancellationTokenSource.Token;
		}

		public static CancellationToken GetRuntimeCancellationToken( TimeSpan defaultRuntimeTimeout )
		{
			// A default TimeSpan (TimeSpan.Zero) means no timeout. CancellationToken.None never
			// cancels.
			if( defaultRuntimeTimeout == default )
				return CancellationToken.None;

			// A timeout applies only when TryGetFromEnvironment returns non-null. Otherwise the
			// command runs without a time limit, even if a timeout was given.
			if( TaskRuntime.TryGetFromEnvironment() is null )
				return CancellationToken.None;

			// The timer starts here. For example, a 30-second timeout cancels the token 30 seconds
			// after this line runs during invocation.
			var runtimeCancellationTokenSource = new CancellationTokenSource( defaultRuntimeTimeout );
			return runtimeCancellationTokenSource.Token;
		}

		public static T GetValueForHandlerParameter<T>( IValueDescriptor<T> symbol, InvocationContext context )
		{
			// All three checks must pass. A source that has no value, returns null (null fails the
			// `is T` pattern), or returns a value of another type falls through to the parse
			// result.
			if( symbol is IValueSource source && source.TryGetValue( symbol, context.BindingContext, out var value ) && value is T valueT )
				return valueT;

			return context.ParseResult.GetValueFor( symbol );
		}

		/// <summary>
		/// Only Argument&lt;T&gt; and Option&lt;T&gt; are handled. Any other
		/// IValueDescriptor&lt;T&gt; throws ArgumentOutOfRangeException.
		/// </summary>
		public static T GetValueFor<T>( this ParseResult parseResult, IValueDescriptor<T> symbol ) =>
				symbol switch
				{
						Argument<T> argument => parseResult.GetValueForArgument( argument ),
						Option<T>   option   => parseResult.GetValueForOption( option ),
						_                    => throw new ArgumentOutOfRangeException()
				};
	}
}
