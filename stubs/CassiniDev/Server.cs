// Stand-in for the CassiniDev ASP.NET web server, which no package registry serves here. It runs no
// ASP.NET pages and does no Windows sign-in: it serves the files of the application folder over
// plain HTTP GET, so the agent's program can start, serve and stop as it does with the real server.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CassiniDev
{
  public class Server
  {
    private readonly int myPort;
    private readonly string myVirtualPath;
    private readonly string myPhysicalPath;
    private readonly IPAddress myIPAddress;
    private readonly bool myRequireAuthentication;
    private TcpListener myListener;

    public Server(int port, string virtualPath, string physicalPath, IPAddress ipAddress, string hostName,
      int timeout, bool requireAuthentication)
    {
      myPort = port;
      myVirtualPath = virtualPath.StartsWith("/") ? virtualPath : "/" + virtualPath;
      myPhysicalPath = physicalPath;
      myIPAddress = ipAddress;
      myRequireAuthentication = requireAuthentication;
    }

    /// <summary>
    /// Listens on exactly the address and port; an IPv6 listener takes IPv6 only. Throws when the
    /// port is in use.
    /// </summary>
    public void Start()
    {
      myListener = new TcpListener(myIPAddress, myPort);
      if (myIPAddress.AddressFamily == AddressFamily.InterNetworkV6)
        myListener.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true);
      myListener.Start();
      var listener = myListener;
      new Thread(() => Accept(listener)) {IsBackground = true}.Start();
    }

    public void ShutDown()
    {
      myListener.Stop();
    }

    private void Accept(TcpListener listener)
    {
      try
      {
        while (true)
        {
          var client = listener.AcceptTcpClient();
          ThreadPool.QueueUserWorkItem(_ => Serve(client));
        }
      }
      catch (SocketException)
      {
        // ShutDown stopped the listener.
      }
      catch (ObjectDisposedException)
      {
      }
    }

    /// <summary>
    /// A GET of a path under the virtual path gets the file at the same relative path under the
    /// physical path; anything else is 404, and every request is 401 when authentication is required.
    /// </summary>
    private void Serve(TcpClient client)
    {
      using (client)
      using (var stream = client.GetStream())
      {
        var reader = new StreamReader(stream, Encoding.ASCII);
        var request = (reader.ReadLine() ?? "").Split(' ');
        while (!string.IsNullOrEmpty(reader.ReadLine()))
        {
        }

        var status = "404 Not Found";
        var body = new byte[0];
        var path = request.Length > 1 ? Uri.UnescapeDataString(request[1].Split('?')[0]) : "";
        if (myRequireAuthentication)
          status = "401 Unauthorized";
        else if (request[0] == "GET" && path.StartsWith(myVirtualPath, StringComparison.OrdinalIgnoreCase))
        {
          var file = Path.Combine(myPhysicalPath, path.Substring(myVirtualPath.Length));
          if (File.Exists(file))
          {
            body = File.ReadAllBytes(file);
            status = "200 OK";
          }
        }

        var head = Encoding.ASCII.GetBytes(string.Format(
          "HTTP/1.0 {0}\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n", status, body.Length));
        stream.Write(head, 0, head.Length);
        stream.Write(body, 0, body.Length);
      }
    }
  }
}
