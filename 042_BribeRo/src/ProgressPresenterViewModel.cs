/*
 * Holds an operation's progress value and status message, and raises an event with the new value
 * each time either property is assigned, so a view can follow the operation.
 */
namespace BribeRo
{
    using global::SharedGui;
    using System;
    using vim.AppOp;

    class ProgressPresenterViewModel : IProgressPresenter, IDisposable
    {
        internal ProgressPresenterViewModel()
        {
        }

        public void Dispose()
        {
        }

        public string LocalizedOperationName { get; set; }

        private float _progress;
        public float Progress
        {
            get => _progress;
            set
            {
                // Stored before the event fires, so a handler that reads Progress sees the new
                // value; the event fires on every set, even an unchanged one.
                _progress = value;
                ProgressChanged?.Invoke(value);
            }
        }

        public event Action<float> ProgressChanged;

        private string _localizedInformation;
        public string LocalizedInformation
        {
            get => _localizedInformation;
            set
            {
                // The same store-then-notify order as Progress applies here.
                _localizedInformation = value;
                MessageChanged?.Invoke(value);
            }
        }

        public event Action<string> MessageChanged;

    }

}
