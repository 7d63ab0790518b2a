/*
 * The logging contract: one information method and four error overloads that differ in how the
 * message, error text, exception and stack trace are passed.
 */
using System;

namespace Melnezo.Quickcpu.Infrastructure.Logging
{
    public interface ILogger
    {
        void Information(string message);
        void Error(string message);
        void Error(string message, Exception exception);
        void Error(string message, string stackTrace);
        void Error(string message, string errorMessage, string stackTrace);
    }
}
