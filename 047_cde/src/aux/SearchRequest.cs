/*
 * A text filter fed by an IFilterView. The view's change event makes RefreshValue copy view.Value
 * into StringRequest. That setter rebuilds a case-insensitive wildcard regex, writes the string
 * back to the view and raises OnFilterValueChanged. StringFilterRequest6 matches strings against
 * that regex. Dispose detaches from the view.
 */
using System;
using System.Text.RegularExpressions;

namespace aux
{
    public abstract class SearchRequest6<T> : FilterRequest<T>, IDisposable
    {
        private IFilterView view;
        private readonly bool castStringToLower;

        public abstract bool MatchFilter(T item);
        public int OrderID { get; set; }

        public event Action OnFilterValueChanged;

        protected Regex wildcardRegex { get; private set; }
        private string _stringRequest = string.Empty;
        public string StringRequest
        {
            get => _stringRequest;
            private set
            {
                // The equality check stops repeats: if writing view.Value in Repaint raises the
                // view's event again, RefreshValue reads back the same string and returns here.
                if (_stringRequest == value)
                {
                    return;
                }
                _stringRequest = value;
                wildcardRegex = TypeHelperShared.WildcardToRegex(_stringRequest, RegexOptions.IgnoreCase);
                Repaint();
                RequestStringUpdated(value);
            }
        }

        protected virtual void RequestStringUpdated(string requestString)
        {
            RequestStringUpdatedImpl();
        }

        /// <summary>
        /// A field-like event can only be raised in its declaring class, so overrides of
        /// RequestStringUpdated call this to raise OnFilterValueChanged.
        /// </summary>
        protected void RequestStringUpdatedImpl()
        {
            OnFilterValueChanged?.Invoke();
        }

        public void ResetRequest()
        {
            StringRequest = string.Empty;
        }

        public virtual bool IsActive => !string.IsNullOrEmpty(StringRequest);

        protected SearchRequest6(IFilterView view, int orderId = 0, bool castStringToLower = false)
        {
            this.view = view;
            this.view.OnFilterValueChanged += RefreshValue;
            this.castStringToLower = castStringToLower;
            OrderID = orderId;

            // _stringRequest already holds string.Empty, so this assignment returns early and
            // wildcardRegex stays null until a non-empty value arrives.
            StringRequest = string.Empty;
            RefreshValue();
        }

        public void RefreshValue()
        {
            if (view != null && view.Value != null)
            {
                var stringRequest = view.Value;
                StringRequest = castStringToLower ? stringRequest.ToLower() : stringRequest;
            }
        }

        private void Repaint()
        {
            view.Value = StringRequest;
        }

        public void Dispose()
        {
            view.OnFilterValueChanged -= RefreshValue;
        }
    }

    public sealed class StringFilterRequest6 : SearchRequest6<string>
    {
        public StringFilterRequest6(IFilterView view, int orderBy = 0) : base(view, orderBy)
        {
        }

        public override bool MatchFilter(string item)
        {
            // An empty request matches everything, and it is checked first, which also keeps a
            // null wildcardRegex from being used.
            if (string.IsNullOrEmpty(StringRequest))
            {
                return true;
            }

            if (wildcardRegex.IsMatch(item))
            {
                return true;
            }

            return false;
        }
    }
}
