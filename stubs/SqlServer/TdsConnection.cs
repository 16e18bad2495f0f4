// One client connection of the SQL Server stand-in (see TdsServer.cs): TDS packets, pre-login with the TLS
// handshake carried in pre-login packets, LOGIN7, then SQL batches, RPCs and attentions; and the tokens of
// the answers (MS-TDS 2.2.7).
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BrariVan.Stubs.SqlServer;

sealed class TdsConnection
{
    readonly TdsServer server;
    readonly TcpClient client;
    Stream io;
    int packetSize = 4096;

    public TdsConnection(TdsServer server, TcpClient client) { this.server = server; this.client = client; }

    public void Run()
    {
        client.NoDelay = true;
        var net = client.GetStream();
        io = net;
        var prelogin = Read();
        if (prelogin.type != 0x12) return;
        bool encrypt = PreloginEncryption(prelogin.data) != 2; // 2: the client cannot encrypt
        Send(0x04, PreloginAnswer(encrypt));
        if (encrypt)
        {
            var framed = new PreloginFramedStream(net);
            var ssl = new SslStream(framed, true);
            ssl.AuthenticateAsServer(new SslServerAuthenticationOptions
            {
                ServerCertificate = server.Certificate,
                EnabledSslProtocols = SslProtocols.Tls12, // TDS 7.x carries TLS 1.2 in pre-login packets
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            });
            framed.Raw = true;
            io = ssl;
        }
        var login = Read();
        if (login.type != 0x10) return;
        using var session = Login(login.data);
        if (session == null) return;
        // A reader thread takes the client's messages, so that an attention (a cancel or a timeout) can stop
        // what runs; the answers go out in order from this thread.
        var queue = new BlockingCollection<(byte type, byte status, byte[] data)>();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var message = Read();
                    if (message.type == 0x06) session.Interrupt();
                    queue.Add(message);
                }
            }
            catch (Exception) { }
            finally { queue.CompleteAdding(); }
        }) { IsBackground = true, Name = "tds-reader" }.Start();
        foreach (var (type, status, data) in queue.GetConsumingEnumerable())
        {
            if ((status & 0x18) != 0) session.ResetConnection(); // a pooled connection taken again
            var w = new TokenWriter();
            int headers = type is 0x01 or 0x03 && data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0; // ALL_HEADERS
            switch (type)
            {
                case 0x01: session.Batch(Encoding.Unicode.GetString(data, headers, data.Length - headers), w); break;
                case 0x03: session.Rpc(new Reader(data, headers), w); break;
                case 0x06: session.Interrupted = false; w.Done(0xFD, 0x20, 0); break; // attention acknowledged
                // Unlike SQL Server, which answers a begin-transaction request with an ENVCHANGE
                // that carries a transaction descriptor, this stub answers every transaction
                // manager request with a bare DONE, so the client never gets a descriptor.
                case 0x0E: w.Done(0xFD, 0, 0); break; // transaction manager request: accepted, nothing kept
                default: return;
            }
            Send(0x04, w.Finish());
        }
    }

    static byte PreloginEncryption(byte[] d)
    {
        for (int i = 0; i + 4 < d.Length && d[i] != 0xFF; i += 5)
            if (d[i] == 0x01) return d[(d[i + 1] << 8) | d[i + 2]];
        return 0;
    }

    static byte[] PreloginAnswer(bool encrypt)
    {
        // VERSION (11.0.2100), ENCRYPTION (on, or not supported), INSTOPT, THREADID, MARS (off)
        byte[][] values = { new byte[] { 11, 0, 0x08, 0x34, 0, 0 }, new[] { (byte)(encrypt ? 1 : 2) }, new byte[1], new byte[4], new byte[1] };
        var ms = new MemoryStream();
        int offset = values.Length * 5 + 1;
        for (int i = 0; i < values.Length; offset += values[i++].Length)
            ms.Write(new[] { (byte)i, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)values[i].Length });
        ms.WriteByte(0xFF);
        foreach (var v in values) ms.Write(v);
        return ms.ToArray();
    }

    SqlSession Login(byte[] d)
    {
        int U16(int at) => d[at] | (d[at + 1] << 8);
        string Field(int i) => Encoding.Unicode.GetString(d, U16(36 + i * 4), U16(38 + i * 4) * 2);
        string user = Field(1), database = Field(8);
        var pw = new byte[U16(46) * 2];
        for (int i = 0; i < pw.Length; i++)
        {
            int b = d[U16(44) + i] ^ 0xA5; // the client swapped the nibbles and XORed with 0xA5
            pw[i] = (byte)((b << 4) | (b >> 4));
        }
        var w = new TokenWriter();
        string defaultDb = server.CheckLogin(user, Encoding.Unicode.GetString(pw));
        if (string.IsNullOrEmpty(database)) database = defaultDb;
        string file = defaultDb == null ? null : server.DatabaseFile(database);
        if (file == null || !File.Exists(file))
        {
            if (defaultDb != null) w.Error(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", 11);
            w.Error(18456, $"Login failed for user '{user}'.", 14);
            w.Done(0xFD, 0x02, 0);
            Send(0x04, w.Finish());
            return null;
        }
        var session = new SqlSession(server, user, user.Equals("sa", StringComparison.OrdinalIgnoreCase), file);
        int requested = BitConverter.ToInt32(d, 8);
        if (requested is >= 512 and <= 32767) packetSize = requested;
        w.EnvChange(1, session.Database, "master");
        w.Info(5701, $"Changed database context to '{session.Database}'.");
        w.EnvChange(7, null, null);
        w.EnvChange(4, packetSize.ToString(), "4096");
        // The acknowledgement always names TDS 7.4, whatever version the client's LOGIN7 asked
        // for; SQL Server answers with the version it agreed on with that client.
        w.LoginAck();
        // feature extensions (session recovery, UTF-8, ...) go unacknowledged: SqlClient then does without them
        w.Done(0xFD, 0, 0);
        Send(0x04, w.Finish());
        return session;
    }

    (byte type, byte status, byte[] data) Read()
    {
        var ms = new MemoryStream();
        var header = new byte[8];
        byte type = 0, status = 0;
        for (bool first = true; ; first = false)
        {
            io.ReadExactly(header);
            var payload = new byte[((header[2] << 8) | header[3]) - 8];
            io.ReadExactly(payload);
            ms.Write(payload);
            if (first) (type, status) = (header[0], header[1]);
            if ((header[1] & 0x01) != 0) return (type, status, ms.ToArray());
        }
    }

    // Sends a message in packets of the negotiated size, each written on its own and so in its own
    // TLS record, as SQL Server does (SqlClient misreads text split across records that span packets).
    void Send(byte type, byte[] data)
    {
        var packet = new byte[packetSize];
        byte id = 1;
        for (int offset = 0; offset == 0 || offset < data.Length;)
        {
            int n = Math.Min(packetSize - 8, data.Length - offset), len = n + 8;
            new byte[] { type, (byte)(offset + n >= data.Length ? 1 : 0), (byte)(len >> 8), (byte)len, 0, 0, id++, 0 }.CopyTo(packet, 0);
            Buffer.BlockCopy(data, offset, packet, 8, n);
            io.Write(packet, 0, len);
            offset += Math.Max(n, 1);
        }
        io.Flush();
    }

    // Carries the TLS handshake in TDS pre-login (0x12) packets; once Raw, passes bytes through.
    sealed class PreloginFramedStream : Stream
    {
        readonly Stream inner;
        byte[] pending = Array.Empty<byte>();
        int position;
        public bool Raw;

        public PreloginFramedStream(Stream inner) => this.inner = inner;

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (position >= pending.Length)
            {
                if (Raw) return inner.Read(buffer, offset, count);
                var header = new byte[8];
                inner.ReadExactly(header);
                pending = new byte[((header[2] << 8) | header[3]) - 8];
                inner.ReadExactly(pending);
                position = 0;
            }
            int n = Math.Min(count, pending.Length - position);
            Buffer.BlockCopy(pending, position, buffer, offset, n);
            position += n;
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (Raw) { inner.Write(buffer, offset, count); return; }
            for (int n; count > 0; offset += n, count -= n)
            {
                n = Math.Min(count, 4088);
                inner.Write(new byte[] { 0x12, (byte)(n == count ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 0, 0 });
                inner.Write(buffer, offset, n);
            }
        }

        public override void Flush() => inner.Flush();
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}

// Reads little-endian values out of a TDS message.
sealed class Reader
{
    readonly byte[] d;
    int pos;
    public Reader(byte[] data, int position) { d = data; pos = position; }
    public bool More => pos < d.Length;
    public byte Peek => d[pos];
    public byte U8() => d[pos++];
    public ushort U16() { pos += 2; return BitConverter.ToUInt16(d, pos - 2); }
    public int I32() { pos += 4; return BitConverter.ToInt32(d, pos - 4); }
    public uint U32() => (uint)I32();
    public long I64() { pos += 8; return BitConverter.ToInt64(d, pos - 8); }
    public byte[] Bytes(int n) { pos += n; return d.AsSpan(pos - n, n).ToArray(); }
    public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

    // A partially length-prefixed value; null for PLP null.
    public byte[] Plp()
    {
        if (I64() == -1) return null;
        var ms = new MemoryStream();
        for (int n; (n = I32()) != 0;) ms.Write(Bytes(n));
        return ms.ToArray();
    }
}

// Builds the tokens of one answer. A DONE is held back until it is known whether more follows.
sealed class TokenWriter
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    readonly MemoryStream ms = new();
    (byte token, ushort status, ushort cmd, long count)? pending;

    public bool HasPending => pending != null;

    // DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF); status 0x10 count, 0x02 error, 0x20 attention.
    public void Done(byte token, ushort status, long count, ushort cmd = 0) { Flush(); pending = (token, status, cmd, count); }

    public byte[] Finish()
    {
        if (pending is { } p) WriteDone(p.token, p.status, p.cmd, p.count);
        return ms.ToArray();
    }

    void Flush()
    {
        if (pending is { } p) WriteDone(p.token, (ushort)(p.status | 0x01), p.cmd, p.count); // 0x01: more follows
        pending = null;
    }

    void WriteDone(byte token, ushort status, ushort cmd, long count) { B(token); U16(status); U16(cmd); ms.Write(BitConverter.GetBytes(count)); }
    void B(int v) => ms.WriteByte((byte)v);
    void U16(int v) { B(v); B(v >> 8); }
    void I32(int v) => ms.Write(BitConverter.GetBytes(v));
    void Chars(string s) => ms.Write(Encoding.Unicode.GetBytes(s));
    void BVarChar(string s) { B(s.Length); Chars(s); }
    void UsVarChar(string s) { U16(s.Length); Chars(s); }

    public void Error(int number, string message, byte cls = 16, bool info = false)
    {
        Flush();
        if (message.Length > 4000) message = message[..4000];
        B(info ? 0xAB : 0xAA);
        U16(4 + 1 + 1 + 2 + message.Length * 2 + 1 + TdsServer.ServerName.Length * 2 + 1 + 4);
        // In this stub the state and line number are always 1 and the procedure name is always
        // empty. SQL Server sends the real state, the procedure if there is one, and the line of
        // the batch that failed.
        I32(number); B(1); B(cls); UsVarChar(message); BVarChar(TdsServer.ServerName); BVarChar(""); I32(1);
    }

    public void Info(int number, string message) => Error(number, message, 0, true);

    // ENVCHANGE: 1 database, 4 packet size (B_VARCHAR values), 7 SQL collation.
    public void EnvChange(byte type, string now, string before)
    {
        Flush();
        B(0xE3);
        if (type == 7) { U16(1 + 1 + 5 + 1); B(7); B(5); ms.Write(Collation); B(0); return; }
        U16(1 + 1 + now.Length * 2 + 1 + before.Length * 2); B(type); BVarChar(now); BVarChar(before);
    }

    public void LoginAck()
    {
        const string prog = "Microsoft SQL Server";
        B(0xAD); U16(1 + 4 + 1 + prog.Length * 2 + 4); B(1);
        ms.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
        BVarChar(prog);
        ms.Write(new byte[] { 11, 0, 0x08, 0x34 }); // 11.0.2100
    }

    public void ReturnStatus(int value) { Flush(); B(0x79); I32(value); }

    // COLMETADATA, in browse mode TABNAME and COLINFO (base table, key columns), then the rows.
    public void Result(ResultSet rs, bool browse)
    {
        Flush();
        var cols = rs.Columns;
        B(0x81); U16(cols.Count);
        foreach (var c in cols)
        {
            I32(0);
            // SqlClient reads INTN, BITN, FLTN and DATETIMN with their length byte only when the column is nullable
            bool nullable = c.Nullable || c.Kind is not (Kind.NVarChar or Kind.NVarCharMax or Kind.Binary);
            U16((nullable ? 0x01 : 0) | (c.Identity ? 0x10 : c.BaseTable != null ? 0x08 : 0) | (browse && c.Key ? 0x4000 : 0));
            switch (c.Kind)
            {
                case Kind.Int: B(0x26); B(4); break;
                case Kind.BigInt: B(0x26); B(8); break;
                case Kind.Bit: B(0x68); B(1); break;
                case Kind.Float: B(0x6D); B(8); break;
                case Kind.DateTime: B(0x6F); B(8); break;
                // Every NVarChar column is described with 8000 bytes, the largest non-MAX length.
                // SQL Server sends the column's own declared length here.
                case Kind.NVarChar: B(0xE7); U16(8000); ms.Write(Collation); break;
                case Kind.NVarCharMax: B(0xE7); U16(0xFFFF); ms.Write(Collation); break;
                case Kind.Binary: B(0xA5); U16(0xFFFF); break;
            }
            BVarChar(c.Name.Length > 128 ? c.Name[..128] : c.Name);
        }
        if (browse && cols.Any(c => c.BaseTable != null))
        {
            var tables = cols.Where(c => c.BaseTable != null).Select(c => c.BaseTable).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            B(0xA4); U16(tables.Sum(t => 3 + t.Length * 2));
            foreach (var t in tables) { B(1); UsVarChar(t); } // one-part names
            var info = new MemoryStream();
            for (int i = 0; i < cols.Count; i++)
            {
                var c = cols[i];
                int table = c.BaseTable == null ? 0 : tables.FindIndex(t => t.Equals(c.BaseTable, StringComparison.OrdinalIgnoreCase)) + 1;
                bool renamed = table > 0 && c.BaseColumn != c.Name;
                info.Write(new[] { (byte)(i + 1), (byte)table, (byte)((table == 0 ? 0x04 : 0) | (c.Key ? 0x08 : 0) | (renamed ? 0x20 : 0)) });
                if (renamed) { info.WriteByte((byte)c.BaseColumn.Length); info.Write(Encoding.Unicode.GetBytes(c.BaseColumn)); }
            }
            B(0xA5); U16((int)info.Length); info.WriteTo(ms);
        }
        foreach (var row in rs.Rows)
        {
            B(0xD1);
            for (int i = 0; i < cols.Count; i++) Value(cols[i].Kind, row[i]);
        }
    }

    void Value(Kind kind, object v)
    {
        if (v == null) { if (kind == Kind.NVarChar) U16(0xFFFF); else if (kind is Kind.NVarCharMax or Kind.Binary) I64(-1); else B(0); return; }
        switch (kind)
        {
            case Kind.Int: B(4); I32(Convert.ToInt32(v)); break;
            case Kind.BigInt: B(8); I64(Convert.ToInt64(v)); break;
            case Kind.Bit: B(1); B(Convert.ToInt64(v) != 0 ? 1 : 0); break;
            case Kind.Float: B(8); ms.Write(BitConverter.GetBytes(Convert.ToDouble(v))); break;
            case Kind.DateTime:
                var dt = (DateTime)v;
                long ticks = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond); // 1/300 s
                B(8); I32((dt.Date - new DateTime(1900, 1, 1)).Days + (ticks >= 300 * 86400 ? 1 : 0)); I32((int)(ticks % (300 * 86400)));
                break;
            case Kind.NVarChar: var s = Encoding.Unicode.GetBytes((string)v); U16(s.Length); ms.Write(s); break;
            default: // PLP: total length, one chunk, terminator
                var b = v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
                I64(b.Length);
                if (b.Length > 0) { I32(b.Length); ms.Write(b); }
                I32(0);
                break;
        }
    }

    void I64(long v) => ms.Write(BitConverter.GetBytes(v));
}
