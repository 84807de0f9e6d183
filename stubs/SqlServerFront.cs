// Stand-in for SQL Server. The program speaks T-SQL over ODBC; here PostgreSQL answers it.
// This front listens where the program looks for its database and forwards each connection
// to PostgreSQL, byte for byte, but for the SQL text of the client's Query ('Q') and Parse
// ('P') messages, where T-SQL's "select top N ..." and "SELECT TOP(N) ..." become
// "select ... LIMIT N". Usage: SqlServerFront.exe <listen port> <PostgreSQL port>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerFront
{
    class Program
    {
        const int SslRequest = 80877103, GssEncRequest = 80877104;

        static readonly Regex Top = new Regex(@"^(\s*select\s+)top\s*\(?\s*(\d+)\s*\)?\s+(.*?)\s*;?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]), pgPort = int.Parse(args[1]);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, pgPort)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client, int pgPort)
        {
            TcpClient server = null;
            try
            {
                client.NoDelay = true;
                server = new TcpClient { NoDelay = true };
                server.Connect(IPAddress.Loopback, pgPort);
                var toClient = new Thread(() => Copy(server.GetStream(), client.GetStream(), client)) { IsBackground = true };
                toClient.Start();
                Forward(client.GetStream(), server.GetStream());
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
            {
            }
            finally
            {
                client.Close();
                server?.Close();
            }
        }

        // The server's side, copied as it comes.
        static void Copy(Stream from, Stream to, TcpClient closeAtEnd)
        {
            var buffer = new byte[8192];
            try
            {
                int n;
                while ((n = from.Read(buffer, 0, buffer.Length)) > 0)
                    to.Write(buffer, 0, n);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
            }
            closeAtEnd.Close();
        }

        // The client's side, framed as protocol v3: the first message (and the startup message
        // after an SSL or GSS encryption request) has no type byte; every later one is a type
        // byte and an int32 length that counts itself.
        static void Forward(Stream from, Stream to)
        {
            bool typed = false;
            while (true)
            {
                var head = ReadExactly(from, typed ? 5 : 4);
                if (head == null)
                    return;
                int offset = typed ? 1 : 0;
                var body = ReadExactly(from, ReadInt32(head, offset) - 4);
                if (body == null)
                    return;
                if (!typed)
                {
                    int code = ReadInt32(body, 0);
                    typed = code != SslRequest && code != GssEncRequest;
                }
                else if (head[0] == 'Q')
                    body = Rewrite(body, 0);
                else if (head[0] == 'P')
                    body = Rewrite(body, Array.IndexOf(body, (byte)0) + 1);

                WriteInt32(head, offset, body.Length + 4);
                to.Write(head, 0, head.Length);
                to.Write(body, 0, body.Length);
            }
        }

        // Rewrites the null-terminated SQL text that starts at 'start' in a message body.
        static byte[] Rewrite(byte[] body, int start)
        {
            int end = Array.IndexOf(body, (byte)0, start);
            if (end < 0)
                return body;
            string sql = Encoding.UTF8.GetString(body, start, end - start);
            string rewritten = Top.Replace(sql, "$1$3 LIMIT $2");
            if (rewritten == sql)
                return body;
            var text = Encoding.UTF8.GetBytes(rewritten);
            var result = new byte[start + text.Length + body.Length - end];
            Buffer.BlockCopy(body, 0, result, 0, start);
            Buffer.BlockCopy(text, 0, result, start, text.Length);
            Buffer.BlockCopy(body, end, result, start + text.Length, body.Length - end);
            return result;
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) <= 0)
                    return null;
            return buffer;
        }

        static int ReadInt32(byte[] b, int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];

        static void WriteInt32(byte[] b, int i, int v)
        {
            b[i] = (byte)(v >> 24);
            b[i + 1] = (byte)(v >> 16);
            b[i + 2] = (byte)(v >> 8);
            b[i + 3] = (byte)v;
        }
    }
}
