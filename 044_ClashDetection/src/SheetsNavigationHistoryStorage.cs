/*
 * Browser-style history of sheet positions: a linked list plus a cursor on the current entry,
 * capped at 1000 entries. Push appends after the cursor and drops any forward entries; GoBack and
 * GoForward move the cursor to the nearest entry that passes validation, removing the failing ones
 * on the way, and save the current focus into the entry being left before moving. The peeks and
 * Can* checks only look at direct neighbours.
 */
using System;
using System.Collections.Generic;

public class SheetsNavigationHistoryStorage
{
    public struct State
    {
        public string SheetUUID { get; }
        public AnySheetPresenter.FocusCommand FocusCommand { get; }

        public State(string sheetUUID, AnySheetPresenter.FocusCommand focusCommand)
        {
            SheetUUID = sheetUUID;
            FocusCommand = focusCommand;
        }
    }
    
    /// <summary>
    /// Null only when the history is empty, that is before the first Push or after Clear; otherwise
    /// it points at a node of history.
    /// </summary>
    private LinkedListNode<State> currentPosition;
    
    private readonly LinkedList<State> history = new LinkedList<State>();
    /// <summary>
    /// The oldest entry is dropped only when pushing at the end of a full list; pushing from the
    /// middle first removes at least one forward entry, so the count still never passes the cap.
    /// </summary>
    private const int MaxSize = 1000;

    public void Clear()
    {
        currentPosition = null;
        history.Clear();
    }
    /// <summary>
    /// Counts the current entry and every entry before it; with A, B, C and the cursor on B the
    /// result is 2.
    /// </summary>
    public int GetStackCount()
    {
        if (currentPosition == null) return 0;
        
        int count = 0;
        var node = currentPosition;
        while (node != null)
        {
            node = node.Previous;
            count++;
        }
        return count;
    }
    public void Push(string sheetUUID, AnySheetPresenter.FocusCommand focusCommand)
    {
        if (currentPosition != null)
        {
            var curentState = currentPosition.Value;
            // Pushing the same sheet with the same focus as the current entry does nothing, so
            // reopening does not add a duplicate.
            if (curentState.SheetUUID == sheetUUID 
                && AnySheetPresenter.FocusCommand.IsSame(focusCommand, curentState.FocusCommand))
            {
                return;
            }
            
            // Pushing from the middle discards the forward branch: with A, B, C and the cursor on
            // A, pushing D leaves A, D with the cursor on D.
            if (currentPosition.Next != null)
            {
                for (var node = currentPosition.Next; node != null;)
                {
                    var next = node.Next;
                    history.Remove(node);
                    node = next;
                }
            }
            else
            {
                if (history.Count == MaxSize)
                {
                    history.RemoveFirst();
                }
            }
        }
        currentPosition = history.AddLast(new State(sheetUUID, focusCommand));
    }

    public State? GoBack(Func<string, bool> validationByUUID, AnySheetPresenter.FocusCommand currentFocusCommand)
    {
        if (currentPosition == null)
            return null;
        
        var prevNode = currentPosition.Previous;
        
        // Invalid entries are removed as they are passed, even when no valid entry is found; in
        // that case the cursor stays put and null is returned. With A, B, C, the cursor on C and B
        // invalid, B is removed and A becomes current.
        while (prevNode != null)
        {
            var temp = prevNode.Previous;
            if (validationByUUID.Invoke(prevNode.Value.SheetUUID))
            {
                break;
            }
            else
            {
                history.Remove(prevNode);
            }
            prevNode = temp;
        }

        if (prevNode != null)
        {
            // The focus is saved before moving so it lands in the entry being left, not the one
            // being entered.
            UpdateLastUsedFocusCommand(currentFocusCommand);
            currentPosition = prevNode;
            
            return prevNode.Value;
        }
        return null;
    }

    public State? GoForward(Func<string, bool> validationByUUID, AnySheetPresenter.FocusCommand currentFocusCommand)
    {
        if (currentPosition == null)
            return null;
        
        var nextNode = currentPosition.Next;
        
        // Mirrors GoBack in the forward direction, with the same removal of invalid entries.
        while (nextNode != null)
        {
            var temp = nextNode.Next;
            if (validationByUUID.Invoke(nextNode.Value.SheetUUID))
            {
                break;
            }
            else
            {
                history.Remove(nextNode);
            }
            nextNode = temp;
        }

        if (nextNode != null)
        {
            UpdateLastUsedFocusCommand(currentFocusCommand);
            currentPosition = nextNode;
            
            return nextNode.Value;
        }
        return null;
    }
    
    public void UpdateLastUsedFocusCommand(AnySheetPresenter.FocusCommand currentFocusCommand)
    {
        // A null focus keeps the stored one; State is a struct, so the entry is replaced with a
        // new value rather than edited in place.
        if (currentFocusCommand != null && currentPosition != null)
        {
            currentPosition.Value = new State(currentPosition.Value.SheetUUID, currentFocusCommand);
        }
    }

    public State? PeekBack()
    {
        // Returns the direct neighbour without validation, so it can name an entry that GoBack
        // would skip and remove.
        if (CanGoBack())
        {
            return currentPosition.Previous.Value;
        }
        return null;
    }

    public State? PeekForward()
    {
        if (CanGoForward())
        {
            return currentPosition.Next.Value;
        }
        return null;
    }

    public bool CanGoBack()
    {
        return currentPosition != null && currentPosition.Previous != null;
    }

    public bool CanGoForward()
    {
        return currentPosition != null && currentPosition.Next != null;
    }
}
