namespace remotelib
{
  /// <summary>
  /// The contract that the echo server publishes and the client calls over .NET Remoting.
  /// </summary>
  public interface IEcho
  {
    string Echo(string echo);
  }
}
