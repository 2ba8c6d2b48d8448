/*
 * Loading UI handlers for each load outcome; the login, access, offline and server-error cases
 * take a login or retry action, an optional earlier result and a success handler.
 */
using System;
using loader;
using vim;
using amazon.lib;

public interface ILoadingUI
{
    void ShowLoadingState();
    void HandleNoLogin(NN<ICde> cde, Action login, FileLoadResult? loadResP, Action<FileLoadResult> successHandler);
    void HandleNoAccess(Action retry, FileLoadResult? loadResP, Action<FileLoadResult> successHandler);
    void HandleOffline(Action retry, FileLoadResult? loadResP, Action<FileLoadResult> successHandler);
    void HandleServerError(Action retry, FileLoadResult? loadResP, Action<FileLoadResult> successHandler);
    void HandleBodyNull();
    void HandleUnexpectedError(string extraReason);
}
