/*
 * Defines an exception type whose constructors pass an optional message and inner exception
 * straight to Exception.
 */
using System;

namespace ViperEngine
{
    public class ExitGraphEvaluationException : Exception
    {
        public ExitGraphEvaluationException() { }

        public ExitGraphEvaluationException(string message) : base(message) { }

        public ExitGraphEvaluationException(string message, Exception innerException) : base(message, innerException) { }
    }
}
