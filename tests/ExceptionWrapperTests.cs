/*
 * Each test builds a Target that counts its calls and either throws one fixed exception or echoes,
 * wraps it with Proxy, calls the proxy, and then reads the Calls counters to see how many attempts
 * reached which object. The wrapper gets a single DefaultHandler with a retry count and exactly
 * one listed exception type, so every outcome turns on those two settings.
 */
using System;
using client;
using LinFu.DynamicProxy;
using remotelib;
using Xunit;

namespace tests
{
    /// <summary>
    /// The rules that failover rests on, through a LinFu proxy over ExceptionWrapper and
    /// DefaultHandler as the client joins them.
    /// </summary>
    public class ExceptionWrapperTests
    {
        // Throws the given exception on every call, or echoes when it has none.
        private class Target : IEcho
        {
            /// <summary>
            /// Null means Echo succeeds; otherwise the same exception instance is thrown on every
            /// call.
            /// </summary>
            private readonly Exception _failure;
            /// <summary>
            /// Incremented before the throw, so failed attempts are counted too.
            /// </summary>
            public int Calls;

            public Target(Exception failure)
            {
                _failure = failure;
            }

            public string Echo(string echo)
            {
                Calls++;
                if (_failure != null) throw _failure;
                return echo;
            }
        }

        private static IEcho Proxy(IEcho target, DefaultHandler handler)
        {
            ExceptionWrapper wrapper = new ExceptionWrapper(target);
            wrapper.AddHandler(handler);
            // Calls on the returned IEcho go through the wrapper, which holds the target and the
            // handler.
            return new ProxyFactory().CreateProxy<IEcho>(wrapper);
        }

        private static DefaultHandler Handler(int retries, Type listed)
        {
            DefaultHandler handler = new DefaultHandler();
            handler.Retries = retries;
            handler.ExceptionTypes.Add(listed);
            return handler;
        }

        [Fact]
        public void FailingCallIsTriedOnceMoreForEachRetryThenTheTargetsOwnExceptionIsRethrown()
        {
            Target target = new Target(new InvalidOperationException("down"));
            IEcho proxy = Proxy(target, Handler(2, typeof(InvalidOperationException)));

            InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => proxy.Echo("x"));
            Assert.Equal("down", e.Message);
            // Two retries give three calls, the first attempt plus one per retry, and the caller
            // sees the target's own exception rather than a wrapper around it.
            Assert.Equal(3, target.Calls);
        }

        [Fact]
        public void ObjectReplacedThroughRefAnswersTheRetryAndLaterCalls()
        {
            Target failing = new Target(new InvalidOperationException());
            Target working = new Target(null);
            DefaultHandler handler = Handler(1, typeof(InvalidOperationException));
            // Assigning the ref argument swaps the object that the wrapper calls from then on.
            handler.OnHandledException += (IExceptionHandler h, Exception e, InvocationInfo info, ref object o) => o = working;
            IEcho proxy = Proxy(failing, handler);

            Assert.Equal("first", proxy.Echo("first"));
            Assert.Equal("second", proxy.Echo("second"));
            // The failing target is called once, while the retry and the second call both reach
            // working, so the swap outlives the call that made it.
            Assert.Equal(1, failing.Calls);
            Assert.Equal(2, working.Calls);
        }

        [Fact]
        public void UnlistedTypeOrSubclassOfAListedTypePropagatesOnTheFirstAttemptUnhandled()
        {
            int handled = 0;
            DefaultHandler handler = Handler(2, typeof(ArgumentException));
            handler.OnHandledException += (IExceptionHandler h, Exception e, InvocationInfo info, ref object o) => handled++;

            Target unlisted = new Target(new InvalidOperationException());
            Assert.Throws<InvalidOperationException>(() => Proxy(unlisted, handler).Echo("x"));
            Target subclass = new Target(new ArgumentNullException());
            // ArgumentNullException derives from ArgumentException, yet it is not retried, so the
            // thrown type must match the listed type exactly.
            Assert.Throws<ArgumentNullException>(() => Proxy(subclass, handler).Echo("x"));

            Assert.Equal(1, unlisted.Calls);
            Assert.Equal(1, subclass.Calls);
            // The one handler is shared by both proxies, and its event never fires for either
            // exception.
            Assert.Equal(0, handled);
        }
    }
}
