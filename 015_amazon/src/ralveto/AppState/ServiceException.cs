/*
 * Exception the scheduler state providers throw when a start or stop step fails; their Start and
 * Stop methods catch and log it.
 */
using System;

namespace ralveto.AppState;

public class ServiceException : Exception
{
    public ServiceException(string message) : base(message)
    {
    }
}
