// Stand-in for SQL Server: a small TDS server on port 1433 that keeps pubs' jobs table, query-notification
// subscriptions and their queues in memory, and runs each line typed at it as a statement.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using static System.BitConverter;
using static System.Text.Encoding;

namespace SqlServer
{
    /// <summary>
    /// Loads the jobs rows from pubs.sql, then answers TDS clients on loopback port 1433 while
    /// running each typed line. Any statement its patterns don't match gives zero rows and no error
    /// in this stub, unlike SQL Server, which raises an error for text it cannot parse.
    /// </summary>
    class Program
    {
        const string Notification = "http://schemas.microsoft.com/SQL/Notifications/QueryNotification";
        static readonly SortedDictionary<int, string> jobs = new();
        static readonly Dictionary<string, string> services = new();
        static readonly List<(string Id, string Service, Func<int, bool> Selects)> subscriptions = new();
        static readonly ConcurrentDictionary<string, Channel<string>> queues = new();

        static void Main(string[] args)
        {
            // Rows live only in memory, so changes are lost when the process ends, unlike SQL
            // Server, which keeps them in the database.
            foreach (var line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "pubs.sql")))
                Run(line, null, null, null, null).Wait();
            var listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            Task.Run(async () => { while (true) _ = Serve(await listener.AcceptTcpClientAsync()); });
            Console.WriteLine("Listening on " + listener.LocalEndpoint);
            string sql;
            while ((sql = Console.ReadLine()) != null)
                Run(sql, null, null, null, null).Wait();
            Thread.Sleep(Timeout.Infinite);
        }

        static async Task Serve(TcpClient client)
        {
            var stream = client.GetStream();
            var next = Read(stream);
            while (true)
            {
                var (type, m) = await next;
                next = Read(stream);
                int ntlm = m.AsSpan().IndexOf("NTLMSSP\0"u8);
                // Every login gets the same fixed reply, whatever user, password or NTLM response
                // it carries, while SQL Server checks the credentials and refuses a failed login.
                byte[] reply = type switch
                {
                    18 => [0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2],
                    16 when ntlm > 0 => Challenge(ToUInt32(m, ntlm + 12)),
                    16 or 17 => [0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 16, 0, 0, 0, 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0, 0xFD, .. new byte[12]],
                    1 or 3 => await Request(type, m, next),
                    _ => [0xFD, (byte)(type == 6 ? 0x20 : 0), .. new byte[11]],
                };
                if (reply != null)
                    await stream.WriteAsync((byte[])[4, 1, (byte)(reply.Length + 8 >> 8), (byte)(reply.Length + 8), 0, 0, 1, 0, .. reply]);
            }
        }

        static async Task<(int, byte[])> Read(Stream stream)
        {
            var data = new MemoryStream();
            var head = new byte[8];
            do
            {
                await stream.ReadExactlyAsync(head);
                var body = new byte[(head[2] << 8 | head[3]) - 8];
                await stream.ReadExactlyAsync(body);
                data.Write(body);
            }
            while ((head[1] & 1) == 0);
            return (head[0], data.ToArray());
        }

        // The SSPI token that answers an NTLM NEGOTIATE: a SPNEGO NegTokenResp around a CHALLENGE
        static byte[] Challenge(uint flags)
        {
            byte[] info = [.. Pair(2, "PUBS"), .. Pair(1, "SQL"), 7, 0, 8, 0, .. GetBytes(DateTime.UtcNow.ToFileTimeUtc()), 0, 0, 0, 0];
            byte[] challenge = [.. "NTLMSSP\0"u8, 2, 0, 0, 0, 8, 0, 8, 0, 56, 0, 0, 0, .. GetBytes(flags & ~2u | 0x810000),
                .. new byte[16], (byte)info.Length, 0, (byte)info.Length, 0, 64, 0, 0, 0, .. new byte[8], .. Unicode.GetBytes("PUBS"), .. info];
            return [0xED, 0x81, 0, 0xA1, 0x7F, 0x30, 0x7D, 0xA0, 3, 10, 1, 1, 0xA1, 12, 6, 10, 0x2B, 6, 1, 4, 1, 0x82, 0x37, 2, 2, 10, 0xA2, 0x68, 4, 0x66, .. challenge];
        }

        static byte[] Pair(byte id, string value) => [id, 0, (byte)(value.Length * 2), 0, .. Unicode.GetBytes(value)];

        // A SQL batch (1) or RPC (3): ALL_HEADERS, then the text, or sp_executesql's parameters, the statement first
        static async Task<byte[]> Request(int type, byte[] m, Task next)
        {
            int total = ToInt32(m, 0);
            string[] notify = null;
            for (int p = 4; p < total; p += ToInt32(m, p))
                if (ToInt16(m, p + 4) == 1)
                {
                    int length = ToUInt16(m, p + 6);
                    notify = [Unicode.GetString(m, p + 8, length), Unicode.GetString(m, p + 10 + length, ToUInt16(m, p + 8 + length))];
                }
            string sql = type == 1 ? Unicode.GetString(m, total, m.Length - total) : Unicode.GetString(m, total + 18, ToUInt16(m, total + 16));
            var w = new MemoryStream();
            long count = await Run(sql, notify, m, next, w);
            if (count < 0)
                return null;
            w.Write([(byte)(type == 1 ? 0xFD : 0xFF), 0x10, 0, 0, 0, .. GetBytes(count)]);
            if (type == 3)
                w.Write([0x79, 0, 0, 0, 0, 0xFE, .. new byte[12]]);
            return w.ToArray();
        }

        // Runs a statement, writes the rows it returns and gives their count, or -1 if an attention ends its wait
        static async Task<long> Run(string sql, string[] notify, byte[] rpc, Task next, MemoryStream w)
        {
            var m = Regex.Match(sql, @"(?i)waitfor\s*\(receive (.+?) from ([^\s)]+)\)(?:, timeout (@\w+))?");
            if (m.Success)
            {
                // The value of the int parameter that TIMEOUT names follows its name, status and TYPE_INFO
                var name = Unicode.GetBytes(m.Groups[3].Value);
                var cancel = new CancellationTokenSource(m.Groups[3].Success ? ToInt32(rpc, rpc.AsSpan().LastIndexOf(name) + name.Length + 4) : -1);
                var read = Queue(Name(m.Groups[2].Value)).Reader.ReadAsync(cancel.Token).AsTask();
                if (await Task.WhenAny(read, next) != read)
                {
                    cancel.Cancel();
                    return -1;
                }
                var columns = new[] { "message_type_name", "conversation_handle", "message_body" }.Where(m.Groups[1].Value.Contains).ToArray();
                var row = columns.Select(c => c == "message_body" ? read.Result : c == "conversation_handle" ? Guid.NewGuid() : (object)Notification);
                return Rows(w, columns, read.IsCompletedSuccessfully ? [row.ToArray()] : []);
            }
            lock (jobs)
            {
                if ((m = Regex.Match(sql, @"(?i)^select (.+) from (dbo\.)?jobs(?: where job_id ([=>]) (\d+))?")).Success)
                {
                    string op = m.Groups[3].Value;
                    int.TryParse(m.Groups[4].Value, out int n);
                    Func<int, bool> selects = id => op == "" || (op == "=" ? id == n : id > n);
                    // SQL Server takes a subscription only on two-part names: dbo.jobs
                    if (notify != null && m.Groups[2].Success)
                    {
                        subscriptions.Add((notify[0], Name(Regex.Match(notify[1], "(?i)service=\"?([^\";]+)").Groups[1].Value), selects));
                        Console.WriteLine("subscribed: " + sql);
                    }
                    var columns = m.Groups[1].Value.Split(", ");
                    return Rows(w, columns, jobs.Where(j => selects(j.Key)).Select(j => columns.Select(c => c == "job_id" ? (object)j.Key : j.Value).ToArray()).ToList());
                }
                m = Regex.Match(sql, @"(?i)^(?<info>insert) into jobs values \((?<id>\d+), '(?<desc>.*)'\)|^(?<info>update) jobs set job_desc = '(?<desc>.*)' where job_id = (?<id>\d+)|^(?<info>delete) from jobs where job_id = (?<id>\d+)");
                if (m.Success)
                {
                    int id = int.Parse(m.Groups["id"].Value);
                    string info = m.Groups["info"].Value.ToLower();
                    if (jobs.ContainsKey(id) == (info == "insert"))
                        return 0;
                    if (info == "delete")
                        jobs.Remove(id);
                    else
                        jobs[id] = m.Groups["desc"].Value;
                    // A change fires, once, each subscription whose query selects the row
                    subscriptions.RemoveAll(s => s.Selects(id) && Queue(services[s.Service]).Writer.TryWrite(
                        "<qn:QueryNotification xmlns:qn=\"" + Notification + "\" id=\"1\" type=\"change\" source=\"data\" info=\""
                        + info + "\" database_id=\"5\" sid=\"0x01\"><qn:Message>" + s.Id + "</qn:Message></qn:QueryNotification>"));
                    return 1;
                }
                if ((m = Regex.Match(sql, @"(?i)create service (\S+) on queue (\S+)")).Success)
                    services[Name(m.Groups[1].Value)] = Name(m.Groups[2].Value);
                // The dialog handle comes back as the output parameter's RETURNVALUE
                if ((m = Regex.Match(sql, @"(?i)begin dialog (@\w+)")).Success)
                    w.Write([0xAC, 0, 0, (byte)m.Groups[1].Length, .. Unicode.GetBytes(m.Groups[1].Value), 1, 0, 0, 0, 0, 0, 0, 0x24, 16, 16, .. Guid.NewGuid().ToByteArray()]);
                return sql.Contains("is_broker_enabled") ? Rows(w, ["is_broker_enabled"], [[true]]) : 0;
            }
        }

        static string Name(string name) => name.ToLower().Replace("dbo.", "").Trim('[', ']');

        static Channel<string> Queue(string name) => queues.GetOrAdd(name, _ => Channel.CreateUnbounded<string>());

        // TYPE_INFO of each column: int, bit, uniqueidentifier, xml, else nvarchar(max)
        static byte[] Type(string column) => column switch
        {
            "job_id" => [0x26, 4],
            "is_broker_enabled" => [0x68, 1],
            "conversation_handle" => [0x24, 16],
            "message_body" => [0xF1, 0],
            _ => [0xE7, 0xFF, 0xFF, 9, 4, 0xD0, 0, 0x34],
        };

        static long Rows(MemoryStream w, string[] columns, List<object[]> rows)
        {
            w.Write([0x81, (byte)columns.Length, 0]);
            foreach (var c in columns)
                w.Write([0, 0, 0, 0, 1, 0, .. Type(c), (byte)c.Length, .. Unicode.GetBytes(c)]);
            foreach (var row in rows)
            {
                w.WriteByte(0xD1);
                foreach (var cell in row)
                {
                    // nvarchar(max) and xml as PLP: the length, one chunk and the terminator
                    var value = cell switch { int n => GetBytes(n), bool b => GetBytes(b), Guid g => g.ToByteArray(), var s => Unicode.GetBytes((string)s) };
                    w.Write(cell is string ? [.. GetBytes((long)value.Length), .. GetBytes(value.Length), .. value, 0, 0, 0, 0] : [(byte)value.Length, .. value]);
                }
            }
            return rows.Count;
        }
    }
}
