/*
 * Presents one message in a list at a custom height, refreshes its locale, and MatchFilter tests
 * it against a Regex together with a Severity flag mask.
 */
using System;
using System.Text.RegularExpressions;
using ui6;

namespace messagesqueue
{
    public interface IMessagePresenter : IDrawableCustomHeight, IFilterable, IHasHeight
    {
        Severity Severity { get; }
        Guid     Guid     { get; }
        void     RefreshLocale();

        bool MatchFilter(Regex regex, Severity severityFlags);

        void TriggerDismissCommand();
    }
}
