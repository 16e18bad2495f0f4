// A stand-in for SQL Server, for this project's tests and tries only. It is a small TDS server (MS-TDS 7.4,
// just enough for Microsoft.Data.SqlClient) on 127.0.0.1 that hands the SQL it gets on to SQLite, one SQLite
// file per database in its data folder. It runs what this project's code and scripts send and answers anything
// else with a SQL Server-style error. It is not a SQL Server emulator.
//   TdsServer.cs      listening, the TLS certificate, databases and logins
//   TdsConnection.cs  one client: pre-login and TLS, LOGIN7, TDS packets and tokens
//   SqlSession.cs     running batches and RPCs: statements, system procedures, result sets
//   TSql.cs           T-SQL into SQLite: tokens, statements (IF/ELSE, BEGIN/END), rewriting
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Data.Sqlite;

namespace BrariVan.Stubs.SqlServer;

/// <summary>The SQL Server stand-in: a TDS listener on 127.0.0.1 over SQLite files in a data folder.</summary>
public sealed class TdsServer : IDisposable
{
    internal const string ServerName = "BRARIVAN-STANDIN";
    internal readonly string DataFolder;
    internal X509Certificate2 Certificate;
    readonly string saPassword;
    readonly object masterLock = new();
    readonly ConcurrentDictionary<TcpClient, byte> clients = new();
    TcpListener listener;
    volatile bool stopped;

    static TdsServer() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <param name="dataFolder">Holds master.db, one .db file per database and the TLS certificate.</param>
    /// <param name="saPassword">The password of the login sa, the only sysadmin.</param>
    public TdsServer(string dataFolder, string saPassword)
    {
        DataFolder = Path.GetFullPath(dataFolder ?? throw new ArgumentNullException(nameof(dataFolder)));
        this.saPassword = saPassword ?? throw new ArgumentNullException(nameof(saPassword));
    }

    /// <summary>The port listened on, once started.</summary>
    public int Port { get; private set; }

    /// <summary>Starts listening on 127.0.0.1 (port 0: a free port) and returns the port.</summary>
    public int Start(int port)
    {
        if (listener != null) throw new InvalidOperationException("Already started.");
        Directory.CreateDirectory(DataFolder);
        Certificate = LoadCertificate();
        Master(cmd => Sql(cmd,
            "CREATE TABLE IF NOT EXISTS __logins (name TEXT PRIMARY KEY COLLATE NOCASE, password TEXT NOT NULL, defaultdb TEXT);" +
            "CREATE TABLE IF NOT EXISTS __messages (msgnum INTEGER, language TEXT COLLATE NOCASE, severity INTEGER, msgtext TEXT, PRIMARY KEY (msgnum, language));" +
            "INSERT INTO __logins VALUES ('sa', $0, 'master') ON CONFLICT(name) DO UPDATE SET password = $0;", saPassword).ExecuteNonQuery());
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(AcceptLoop) { IsBackground = true, Name = "tds-accept" }.Start();
        return Port;
    }

    /// <summary>Stops listening and closes the open connections.</summary>
    public void Dispose()
    {
        stopped = true;
        try { listener?.Stop(); } catch (SocketException) { }
        foreach (var c in clients.Keys) c.Close();
    }

    void AcceptLoop()
    {
        while (!stopped)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch (Exception) { if (stopped) return; continue; }
            clients[client] = 0;
            new Thread(() =>
            {
                try { new TdsConnection(this, client).Run(); }
                catch (Exception) { } // the client went away, or sent what this stand-in cannot read
                finally { clients.TryRemove(client, out _); client.Close(); }
            }) { IsBackground = true, Name = "tds-session" }.Start();
        }
    }

    // ---- certificate ----
    // SqlClient 6 encrypts and checks the certificate by default. The stand-in's is self-signed (127.0.0.1,
    // localhost), kept in the data folder, and its PEM goes into SSL_CERT_DIR, which .NET on Linux trusts
    // (besides the system's certificates) in every process that runs with the same SSL_CERT_DIR.
    // A data folder without a certificate gets this process's: .NET re-reads SSL_CERT_DIR at most every
    // 5 seconds, so a new certificate would make each further in-process start wait that long.
    static readonly object certLock = new();
    static byte[] processPfx;
    static readonly HashSet<string> writtenPems = new();

    X509Certificate2 LoadCertificate()
    {
        string certDir = Environment.GetEnvironmentVariable("SSL_CERT_DIR")?.Split(':', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (string.IsNullOrEmpty(certDir))
            throw new InvalidOperationException("SSL_CERT_DIR is not set. The SQL Server stand-in writes its certificate there, " +
                "and its clients (SqlClient checks the certificate) trust it when they run with the same SSL_CERT_DIR.");
        lock (certLock)
        {
            string pfxPath = Path.Combine(DataFolder, "standin-certificate.pfx");
            byte[] pfx = File.Exists(pfxPath) ? File.ReadAllBytes(pfxPath) : processPfx ?? CreateCertificate();
            if (!File.Exists(pfxPath)) File.WriteAllBytes(pfxPath, pfx);
            processPfx ??= pfx;
            var cert = X509CertificateLoader.LoadPkcs12(pfx, null); // from PFX bytes, so SslStream on Linux can use the key
            Directory.CreateDirectory(certDir);
            string pem = Path.Combine(certDir, $"brarivan-sqlserver-standin-{cert.Thumbprint}.pem");
            if (!File.Exists(pem))
            {
                File.WriteAllText(pem, cert.ExportCertificatePem() + "\n");
                if (writtenPems.Count == 0)
                    AppDomain.CurrentDomain.ProcessExit += (_, _) => { foreach (var f in writtenPems) try { File.Delete(f); } catch (IOException) { } };
                writtenPems.Add(pem);
            }
            // A client in this process trusts a new PEM only once .NET has re-read the folder: wait for that.
            for (var until = DateTime.UtcNow.AddSeconds(8); ; Thread.Sleep(250))
            {
                using var chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                if (chain.Build(cert)) break;
                if (DateTime.UtcNow < until) continue;
                Console.Error.WriteLine($"SQL Server stand-in: warning: {pem} is not trusted in this process (is SSL_CERT_DIR set " +
                    "before the process starts?): " + string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation.Trim())));
                break;
            }
            return cert;
        }
    }

    static byte[] CreateCertificate()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest($"CN=localhost, O=BrariVan SQL Server stand-in, OU={Guid.NewGuid():N}", rsa,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        san.AddDnsName("localhost");
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        using var created = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
        return created.Export(X509ContentType.Pfx);
    }

    // ---- databases and logins ----

    static bool ValidName(string name) =>
        !string.IsNullOrWhiteSpace(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !name.StartsWith('.');

    // The file of a database (names compare without case); null when there is none.
    internal string DatabaseFile(string name) =>
        !ValidName(name) ? null
        : name.Equals("master", StringComparison.OrdinalIgnoreCase) ? Path.Combine(DataFolder, "master.db")
        : Directory.EnumerateFiles(DataFolder, "*.db").FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase));

    internal static SqliteConnection OpenSqlite(string file)
    {
        // no pooling: files are let go when a session ends; the default timeout is how long SQLite waits on a lock
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false, DefaultTimeout = 60 }.ToString());
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "PRAGMA synchronous = OFF";
        cmd.ExecuteNonQuery();
        return c;
    }

    // Makes an empty database; false when one of that name exists.
    internal bool CreateDatabase(string name)
    {
        if (!ValidName(name)) throw new SqlError(102, $"Incorrect syntax near '{name}'.");
        lock (masterLock)
        {
            if (DatabaseFile(name) != null) return false;
            using (OpenSqlite(Path.Combine(DataFolder, name + ".db"))) return true;
        }
    }

    // Runs work on master's logins and messages, one caller at a time.
    internal T Master<T>(Func<SqliteCommand, T> work)
    {
        lock (masterLock)
        {
            using var c = OpenSqlite(Path.Combine(DataFolder, "master.db"));
            using var cmd = c.CreateCommand();
            return work(cmd);
        }
    }

    internal static SqliteCommand Sql(SqliteCommand cmd, string text, params object[] args)
    {
        cmd.Parameters.Clear();
        cmd.CommandText = text;
        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("$" + i, args[i] ?? DBNull.Value);
        return cmd;
    }

    // The default database of a login, or null when the name or password is wrong.
    internal string CheckLogin(string user, string password) => Master(cmd =>
    {
        using var r = Sql(cmd, "SELECT password, defaultdb FROM __logins WHERE name = $0", user).ExecuteReader();
        return r.Read() && r.GetString(0) == password ? (r.IsDBNull(1) ? "master" : r.GetString(1)) : null;
    });
}

// An error for the client, as a SQL Server ERROR token.
sealed class SqlError : Exception
{
    public readonly int Number;
    public readonly byte Class;
    public SqlError(int number, string message, byte cls = 16) : base(message) { Number = number; Class = cls; }
}
