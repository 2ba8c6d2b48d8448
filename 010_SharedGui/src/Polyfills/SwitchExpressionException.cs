// .NET Framework 4.8 lacks the exception that a switch expression without a matching arm throws
// (System.Runtime.CompilerServices.SwitchExpressionException, .NET Core 3.0+); the code throws it itself.
namespace System.Runtime.CompilerServices
{
    internal sealed class SwitchExpressionException : InvalidOperationException
    {
        public SwitchExpressionException() : base("Non-exhaustive switch expression failed to match its input.") { }

        public SwitchExpressionException(object unmatchedValue) : this() => UnmatchedValue = unmatchedValue;

        public object UnmatchedValue { get; }

        public override string Message => UnmatchedValue == null ? base.Message : $"{base.Message} Unmatched value was {UnmatchedValue}.";
    }
}
