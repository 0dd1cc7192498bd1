using System;
using System.Collections.Generic;
using LinFu.DynamicProxy;

namespace client
{
    /// <summary>
    /// Contract for handlers that ExceptionWrapper consults when an invocation throws.
    /// </summary>
    public interface IExceptionHandler
    {
        /// <summary>
        /// A list of exception types to be caught and handled.
        /// </summary>
        IList<Type> ExceptionTypes { get; }

        /// <summary>
        /// An action to execute when an exception of the <see cref="ExceptionTypes"/>
        /// is caught.
        /// </summary>
        /// <param name="o">The object on which to invoke the method call</param>
        void HandleException(Exception e, InvocationInfo info, ref object o);

        /// <summary>
        /// The number of times to retry the invocation in 
        /// case of an exception.
        /// </summary>
        int Retries { get; }

        /// <summary>
        /// Whether to propagate the exception if unhandled.
        /// </summary>
        bool RethrowOnFail { get; }
    }

    /// <summary>
    /// The ref parameter lets subscribers replace the object the next attempt is made on.
    /// </summary>
    public delegate void OnHandledExceptionDelegate(IExceptionHandler handler, Exception e, InvocationInfo info, ref object o);
}
