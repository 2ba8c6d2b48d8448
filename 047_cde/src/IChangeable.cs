/*
 * Editable state that reports changes, applies them as an async process, or reverts them.
 */
using cde;
using System;

public interface IChangeable
{
    public bool IsChanged { get; }
    public event Action OnWasChanged;        
        
    @async.IAsyncProcess ApplyChanges();
    
    public void Revert();
}
