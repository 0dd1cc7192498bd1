/*
 * Runs a console echo client that calls a remote IEcho through a LinFu proxy and fails over
 * between localhost TCP servers, one per port argument. When a listed exception arises, the
 * handler advances the shared _currentUrl and swaps the wrapper's target, and the wrapper retries
 * the call.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Tcp;
using LinFu.DynamicProxy;
using remotelib;

namespace client
{
    class Program
    {
        private static int _currentUrl = 0;
        private static readonly List<string> _urls = new List<string>();

        static void Main(string[] args)
        {
            foreach (string s in args)
                _urls.Add(string.Format("tcp://127.0.0.1:{0}/EchoServer", int.Parse(s)));

            Console.WriteLine("Will connect to: {0}", _urls[_currentUrl]);
            Console.ReadLine();//Press enter to go on

            TcpChannel channel = new TcpChannel();
            System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(channel, false);

            ProxyFactory factory = new ProxyFactory();
            ExceptionWrapper wrapper = new ExceptionWrapper(Activator.GetObject(typeof(IEcho), _urls[_currentUrl]));
            IEcho instance = factory.CreateProxy<IEcho>(wrapper);

            DefaultHandler defaultHandler = new DefaultHandler();
            // Lets one call try every other URL once: with ports 9000, 9001 and 9002, Retries is
            // 2, so at most three servers are tried before the exception propagates.
            defaultHandler.Retries = _urls.Count - 1;
            defaultHandler.ExceptionTypes.Add(typeof(SocketException));
            // Mono's TCP channel reports a refused connection as a RemotingException.
            defaultHandler.ExceptionTypes.Add(typeof(RemotingException));
            defaultHandler.OnHandledException += new OnHandledExceptionDelegate(handler_OnHandledException);
            wrapper.AddHandler(defaultHandler);

            while (true)
            {
                Console.Write("Enter message: ");
                string s = Console.ReadLine();
                Console.WriteLine("Sent: {0}", s);
                try
                {
                    Console.WriteLine("Proxy Got: {0}", instance.Echo(s));
                }
                catch (Exception e)
                {
                    Console.WriteLine("Got Exception: {0}", e.Message);
                }
            }
        }

        static void handler_OnHandledException(IExceptionHandler handler, Exception e, InvocationInfo info, ref object o)
        {
            // Pre-increment picks the next URL and modulo wraps it; with two URLs, a counter
            // reaching 2 selects index 0 again.
            string url = _urls[(++_currentUrl) % _urls.Count];
            Console.WriteLine("Handler [{0}]: Failing over to: {1}", e.GetType().Name, url);

            // Writing o through the ref replaces the wrapper's target, so the retried call reaches
            // the new server.
            o = Activator.GetObject(typeof(IEcho), url);
        }
    }
}
