// Written from its callers: a running operation that can be cancelled.
using static SceneBuilder;

    public interface IOperation
    {
        void Cancel();
        bool InProgress { get; }
    }
