using System;

namespace common
{
    /// <summary>
    /// ChangeValidators is a multicast Func. Invoking it directly yields only the last handler's
    /// result, so every handler in the invocation list must be checked.
    /// </summary>
    public interface IFiniteStateMachine<T>
    {
        /// <summary>
        /// Access function
        /// </summary>
        T CurrentState { get; set; }
        /// <summary>
        /// Implements change state validator
        /// 
        /// <para>
        /// IF FUNC RETURNS TRUE - STATE WILL BE CHANGED
        /// IF FUNC RETURNS FALSE - STATE WIL NOT BE CHANGED
        /// </para>
        /// </summary>
        /// <returns>Validate result. YES/NO</returns>
        event Func<T,T, bool> ChangeValidators;
        event Action<T,T> CurrentStateChanged;
        bool RevertState(bool initializationStateAllowed);
    }
}
