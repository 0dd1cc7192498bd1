/*
 * Runs the built programs as separate processes through RunningProgram and talks to them over TCP
 * remoting or through their console. StartServer blocks until the server reports its address, so
 * no remote call races the server's start-up. The server tests check the echo and the seventh-call
 * exception both remotely and in-process under parallel load. The client test starts the client
 * with a dead port first and a live one second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization;
using client;
using remotelib;
using remotetest;
using Xunit;

namespace tests
{
    /// <summary>
    /// The two jobs, through the built remotetest.exe and client.exe run as a user runs them.
    /// </summary>
    public class ProgramTests
    {
        static ProgramTests()
        {
            // A process registers the "tcp" channel once only.
            ChannelServices.RegisterChannel(new TcpChannel(), false);
        }

        private static RunningProgram StartServer(int port)
        {
            RunningProgram server = new RunningProgram(typeof(EchoServer), port);
            server.ReadUntil(string.Format("Created server at: tcp://localhost:{0}/EchoServer", port));
            return server;
        }

        [Fact]
        public void ServerEchoesEachMessageAndThrowsOnEverySeventhCall()
        {
            int port = RunningProgram.FreePort();
            using (RunningProgram server = StartServer(port))
            {
                IEcho echo = (IEcho)Activator.GetObject(typeof(IEcho),
                    string.Format("tcp://127.0.0.1:{0}/EchoServer", port));
                for (int i = 1; i <= 6; i++)
                    Assert.Equal("message " + i, echo.Echo("message " + i));
                // The seventh call's ApplicationException crosses the remoting channel with its
                // type and message intact.
                ApplicationException e = Assert.Throws<ApplicationException>(() => echo.Echo("message 7"));
                Assert.Equal("Testing app exceptions", e.Message);
                // The server's output shows the sixth call answered under its port-numbered name,
                // followed by the throw.
                server.ReadUntil(string.Format("EchoServer_{0} returning message 6", port));
                server.ReadUntil("Throwing AppException");
            }
        }

        [Fact]
        public void ServerCountsConcurrentCallsWithoutLosingAny()
        {
            // Echo's count alone, in this process: the constructor's channel and port are left out,
            // and so is the console, so that the calls overlap often enough to lose an unsafe count.
            EchoServer es = (EchoServer)FormatterServices.GetUninitializedObject(typeof(EchoServer));
            TextWriter console = Console.Out;
            Console.SetOut(TextWriter.Null);
            try
            {
                // Every seventh call throws, so 700000 calls yield exactly 100000 exceptions, and
                // any lost update to the count shifts that number.
                int thrown = Enumerable.Range(0, 700000).AsParallel().WithDegreeOfParallelism(4).Count(i =>
                {
                    try { es.Echo("m"); return false; }
                    catch (ApplicationException) { return true; }
                });
                Assert.Equal(100000, thrown);
            }
            finally
            {
                // Restored in finally so that a failed assertion does not leave this process's
                // console silenced.
                Console.SetOut(console);
            }
        }

        [Fact]
        public void ClientFailsOverFromADeadServerOnceAndStaysOnTheLiveOne()
        {
            int dead = RunningProgram.FreePort(), live = RunningProgram.FreePort();
            using (StartServer(live))
            using (RunningProgram program = new RunningProgram(typeof(ExceptionWrapper), dead, live))
            {
                // The dead port is passed first, so the client starts out on it.
                program.ReadUntil(string.Format("Will connect to: tcp://127.0.0.1:{0}/EchoServer", dead));
                program.Send("");
                program.Send("hello");
                program.Send("world");
                List<string> read = program.ReadUntil("Proxy Got: hello");
                // Each queued line is taken only once, so the second read starts where the first
                // stopped, and together they hold all output up to world.
                read.AddRange(program.ReadUntil("Proxy Got: world"));
                // Exactly one failover line appears across both messages, so once on the live
                // server the client stays there for world.
                string failover = Assert.Single(read, l => l.Contains("Failing over to: "));
                Assert.EndsWith(string.Format("Failing over to: tcp://127.0.0.1:{0}/EchoServer", live), failover);
            }
        }
    }
}
