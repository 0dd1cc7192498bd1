using System;
using System.Collections.Generic;
using System.Reflection;
using LinFu.DynamicProxy;

namespace client
{
    /// <summary>
    /// Invoke wrapper that retries a failing call after letting matching handlers replace the
    /// target object.
    /// </summary>
    public class ExceptionWrapper : IInvokeWrapper
    {
        private object _object;
        private readonly List<IExceptionHandler> _handlers = new List<IExceptionHandler>();
        public ExceptionWrapper(object o)
        {
            _object = o;
        }

        public void AddHandler(IExceptionHandler handler)
        {
            _handlers.Add(handler);
        }

        #region Implementation of IInvokeWrapper

        /// <summary>
        /// Gets or sets the target object.
        /// </summary>
        public object Target
        {
            get { return _object; }
            set { _object = value; }
        }

        /// <summary>
        /// Occurs after the method has been invoked.
        /// </summary>
        /// <param name="info">The <see cref="T:LinFu.DynamicProxy.InvocationInfo"/> instance being passed to the current <see cref="T:LinFu.DynamicProxy.IInvokeWrapper"/> object.</param><param name="returnValue">The object being returned by the underlying method.</param>
        public void AfterInvoke(InvocationInfo info, object returnValue)
        {}

        /// <summary>
        /// Occurs before the method has been invoked.
        /// </summary>
        /// <param name="info">The <see cref="T:LinFu.DynamicProxy.InvocationInfo"/> instance being passed to the current <see cref="T:LinFu.DynamicProxy.IInvokeWrapper"/> object.</param>
        public void BeforeInvoke(InvocationInfo info)
        {}
        #region Modified DoInvoke method
        /// <summary>
        /// Calls the underlying method using the <paramref name="info"/> argument.
        /// </summary>
        /// <returns>
        /// The return value of the target method. If the underlying method does not return
        /// a value, then this method should return null.
        /// </returns>
        /// <param name="info">The <see cref="T:LinFu.DynamicProxy.InvocationInfo"/> instance being passed to the current <see cref="T:LinFu.DynamicProxy.IInvokeWrapper"/> object.</param>
        public object DoInvoke(InvocationInfo info)
        {
            object result = null;
            bool retry = true;
            // -1 marks that no handler has yet supplied its retry budget; the budget is read once
            // per call from the first matching handler.
            int retries = -1;

            while (retry)
            {
                try
                {
                    // Cleared before each attempt so that only a handler asking for a retry keeps
                    // the loop running.
                    retry = false;
                    result = info.TargetMethod.Invoke(_object, info.Arguments);
                }
                catch (Exception e)
                {
                    Exception exceptionToHandle = e;
                    // Reflection wraps the target's exception, so the inner one is matched against
                    // handler types.
                    if (e is TargetInvocationException) exceptionToHandle = e.InnerException;
                    Type exceptionType = exceptionToHandle.GetType();

                    foreach (IExceptionHandler handler in _handlers)
                        if (handler.ExceptionTypes.Contains(exceptionType))
                        {
                            // Passing _object by ref lets the handler swap the target before the
                            // next attempt.
                            handler.HandleException(exceptionToHandle, info, ref _object);
                            if (retries == -1)
                                retries = handler.Retries;
                            // Post-decrement: a budget of 2 allows two retries, then the third
                            // failure reaches the rethrow branch.
                            if (retries-- > 0)
                            {
                                retry = true;
                                // Only one handler acts per failed attempt once a retry is
                                // granted.
                                break;
                            }
                            //Rethrow exception if configured and no tries remaining:
                            else if (handler.RethrowOnFail)
                                throw exceptionToHandle;
                        }

                    // Also covers exceptions that no handler lists, which propagate unchanged.
                    if (!retry) throw exceptionToHandle;
                }
            }

            return result;
        }
        #endregion

        #endregion
    }
}
