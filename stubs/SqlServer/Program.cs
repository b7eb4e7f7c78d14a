// Stand-in for Microsoft SQL Server: answers the TDS 7.4 that System.Data.SqlClient sends and hands every
// statement on to PostgreSQL through Npgsql.
//
// Usage: SqlServer [--port N] [--postgres "<npgsql connection string>"]
// Each client connection gets its own thread and its own PostgreSQL connection.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

static class Program
{
    static int Main(string[] args)
    {
        int port = 1433;
        string pg = "Host=127.0.0.1;Username=rws;Password=rws;Database=rwscheduler";
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
            else if (args[i] == "--postgres" && i + 1 < args.Length) pg = args[++i];
            else { Console.Error.WriteLine("usage: SqlServer [--port N] [--postgres \"<npgsql connection string>\"]"); return 2; }
        }
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // code page 1252 for varchar data

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"listening on 127.0.0.1:{port}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new Session(client, pg).Run()) { IsBackground = true }.Start();
        }
    }
}
