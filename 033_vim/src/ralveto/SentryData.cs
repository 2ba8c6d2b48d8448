// Written for the build: ralveto.SentryData<T>, the value ExceptionSubmit puts in a Sentry scope's
// Contexts (the crash report body under "CRASH"); Sentry writes it out as { "Value": ... }.
namespace ralveto
{
    public class SentryData<T>
    {
        public SentryData(T value) { Value = value; }

        public T Value { get; }
    }
}
