/*
 * Checks asynchronously and reports true, false or null through a callback.
 */
using System;


public interface ICheckerIsVersionLast
{       
    void Check(Action<bool?> callback);
}
