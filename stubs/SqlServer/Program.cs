// Starts the SQL Server stand-in (see TdsServer.cs): dotnet run --project stubs/SqlServer -- <port> <data folder> <sa password>
using BrariVan.Stubs.SqlServer;

if (args.Length != 3 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: SqlServer <port> <data folder> <sa password>   (needs SSL_CERT_DIR; port 0 picks a free one)");
    return 2;
}
using var server = new TdsServer(args[1], args[2]);
try { port = server.Start(port); }
catch (Exception e) when (e is InvalidOperationException or System.Net.Sockets.SocketException or IOException)
{
    Console.Error.WriteLine("SQL Server stand-in: " + e.Message);
    return 1;
}
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{port} (data folder {Path.GetFullPath(args[1])})");
Thread.Sleep(Timeout.Infinite);
return 0;
