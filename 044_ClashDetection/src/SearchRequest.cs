/*
 * Base for a text-search filter over items of type T, driven by a filter view's text field. When
 * the view reports a change and the text differs, the new text is stored and this class raises its
 * own OnFilterValueChanged. Setting the text also caches a lowercase copy and a case-insensitive
 * wildcard regex for use in subclasses' MatchFilter.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;

public abstract class SearchRequest<T>  : FilterRequest<T> {
    public int OrderID { get; set; }
    
    public SimpleFilterViewImpl view;
    
    public abstract bool MatchFilter (T item);
    
    protected Regex wildcardRegex
    {
        get;
        private set;
    }
    
    string _stringRequest = string.Empty;
    public string StringRequest {
        get { return _stringRequest; }
        protected set {
            // Identical text returns early, so the lowercase copy and the regex are rebuilt only
            // on a real change.
            if (_stringRequest == value) { return; }
            _stringRequest = value;
            this.StringRequestLower = string.IsNullOrEmpty (_stringRequest) ? _stringRequest : _stringRequest.ToLower ();
            this.wildcardRegex = aux.TypeHelperShared.WildcardToRegex (_stringRequest, RegexOptions.IgnoreCase);
        }
    }

    public string StringRequestLower { get; private set; }

    public event System.Action OnFilterValueChanged = delegate { };

    public SearchRequest (SimpleFilterViewImpl view, int orderId = 0)
    {
        this.view = view;

        this.view.OnFilterValueChanged += OnFilterChanged;

        this.OrderID = orderId;
        
        // The backing field already holds an empty string, so this assignment returns early. The
        // lowercase copy is therefore set directly, and wildcardRegex stays null until the text
        // first changes.
        this.StringRequest = string.Empty;
        this.StringRequestLower =  string.Empty;
    }

    void OnFilterChanged ()
    {
        if (this.view == null) { return; }
        if (this.StringRequest == this.view.TextField.Value) { return; }
        this.StringRequest = this.view.TextField.Value;
        this.OnFilterValueChanged();
    }

    /// <summary>
    /// Active only when the search text is non-empty; subclasses may override this.
    /// </summary>
    public virtual bool IsActive
    {
        get
        {
            return !string.IsNullOrEmpty (this.StringRequest);
        }
    }
}
