using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using remotelib;

namespace remotetest
{
  class Program
  {
    static void Main(string[] args)
    {
      new EchoServer(int.Parse(args[0]));
      Console.ReadLine();
    }
  }

  // The Singleton edition of the EchoServer -- all clients have the same
  // session.
  public class EchoServer : MarshalByRefObject, IEcho
  {
    private string name;
    private int invokes = 0;

    public EchoServer(int port)
    {
      TcpChannel channel = new TcpChannel(port);
      ChannelServices.RegisterChannel(channel, false);
      System.Console.WriteLine("Created server at: tcp://localhost:{0}/EchoServer"
        , port);
      Name = "EchoServer_" + port;
      RemotingServices.Marshal(this, "EchoServer");
    }

    public string Name
    {
      get { return name; }
      set { name = value; }
    }
    public override object InitializeLifetimeService()
    {
      return null;
    }

    public string Echo(string echo)
    {
      System.Console.WriteLine("Echo( {0} ) invoked", echo);
      if (System.Threading.Interlocked.Increment(ref invokes) % 7 == 0) // throw an application exception
      {
        // some exceptions are valid output from the server ApplicationExceptions
        // are one of these. The echo Client should pass these through like any
        // server response.
        System.Console.WriteLine("Throwing AppException");
        throw new ApplicationException("Testing app exceptions");
      }
      System.Console.WriteLine("{0} returning {1}", Name, echo);
      return echo;
    }
  }
}
