using System;
using System.Collections.Generic;
using LinFu.DynamicProxy;

namespace client
{
    /// <summary>
    /// Exception handler whose failover action is supplied by subscribers of OnHandledException.
    /// </summary>
    public class DefaultHandler : IExceptionHandler
    {
        private OnHandledExceptionDelegate _onHandledExceptionDelegateEvent;
        private int _retries;
        private bool _rethrowOnFail;
        private readonly List<Type> _exceptionTypes = new List<Type>();

        /// <summary>
        /// Creates a new default exception handler.
        /// </summary>
        public DefaultHandler()
        {
            // Zero retries by default, so a matching exception is handled once and then rethrown
            // unless Retries is raised.
            Retries = default(int);
            RethrowOnFail = true;
        }

        
        /// <summary>
        /// Raised when an exception occurs
        /// </summary>
        public event OnHandledExceptionDelegate OnHandledException
        {
            add { _onHandledExceptionDelegateEvent += value; }
            remove { _onHandledExceptionDelegateEvent -= value; }
        }
        /// <summary>
        /// Handles an exception
        /// </summary>
        public virtual void HandleException(Exception e, InvocationInfo info, ref object o)
        {
            // With no subscribers the target object is left unchanged, so any retry goes to the
            // same object.
            if(_onHandledExceptionDelegateEvent!=null)
                _onHandledExceptionDelegateEvent(this, e, info, ref o);
            else Console.WriteLine("No handlers registered");
        }

        /// <summary>
        /// Gets or sets the amount of times to attempt the method call
        /// </summary>
        public virtual int Retries
        {
            get { return _retries; }
            set { _retries = value; }
        }

        /// <summary>
        /// Gets or sets whether or not to rethrow an exceoption if it was unhandled
        /// </summary>
        public virtual bool RethrowOnFail
        {
            get { return _rethrowOnFail; }
            set { _rethrowOnFail = value; }
        }

        /// <summary>
        /// Gets the list of exception types to attempt to handle
        /// </summary>
        public IList<Type> ExceptionTypes
        {
            // Matching is by exact type, so a subclass of a listed type is not handled.
            get { return _exceptionTypes; }
        }
    }
}
