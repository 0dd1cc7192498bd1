using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace tests
{
    /// <summary>
    /// One of the built programs started under Mono, with its standard input kept open and its
    /// output read line by line; disposing it kills the process.
    /// </summary>
    sealed class RunningProgram : IDisposable
    {
        private readonly Process _process;
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

        public RunningProgram(Type typeInProgram, params int[] ports)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono",
                "\"" + new Uri(typeInProgram.Assembly.CodeBase).LocalPath + "\" " + string.Join(" ", ports));
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            _process = Process.Start(start);
            _process.OutputDataReceived += (sender, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
        }

        public void Send(string line)
        {
            _process.StandardInput.WriteLine(line);
        }

        /// <summary>
        /// Reads output until a line contains <paramref name="text"/>, and returns the lines read.
        /// </summary>
        public List<string> ReadUntil(string text)
        {
            List<string> read = new List<string>();
            string line;
            do
            {
                if (!_lines.TryTake(out line, TimeSpan.FromSeconds(30)))
                    throw new TimeoutException("No \"" + text + "\" after: " + string.Join(" | ", read));
                read.Add(line);
            } while (!line.Contains(text));
            return read;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
