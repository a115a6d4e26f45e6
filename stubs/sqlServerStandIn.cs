// SQL Server 的替身（stand-in），只用于本机运行和测试：SQL Server 在这里无法获得。
// 一个很小的 TDS 服务器，监听 127.0.0.1（端口默认 1433），让 Mono 自带的 System.Data.SqlClient 原样连接；
// 语句交给 SQLite（Mono.Data.Sqlite）执行。只实现页面用到的部分：PRELOGIN、LOGIN7、SQL batch。
// 不支持 TLS、事务、RPC、attention、MARS，也不执行 T-SQL 存储过程（exec 返回找不到存储过程的错误）。
// 用法：mono sqlServerStandIn.exe <数据库文件> <建库脚本> [端口]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

public class sqlServerStandIn
{
    /// <summary>
    /// Every client thread shares this one SQLite connection. Batches are serialised by dbLock, but
    /// per-connection state such as last_insert_rowid is shared across all clients, whereas each
    /// SQL Server session keeps its own.
    /// </summary>
    static SqliteConnection db;
    static readonly object dbLock = new object();

    public static void Main(string[] args)
    {
        bool isNew = !File.Exists(args[0]);
        db = new SqliteConnection("Data Source=" + args[0]);
        db.Open();
        if (isNew)
        {
            //新建数据库时执行建库脚本，按 GO 分批；存储过程等 SQLite 不能执行的批次只报告
            foreach (string batch in Regex.Split(File.ReadAllText(args[1]), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim() == "") continue;
                try
                {
                    new SqliteCommand(Translate(batch), db).ExecuteNonQuery();
                }
                catch (SqliteException ex)
                {
                    Console.Error.WriteLine("建库脚本中的批次未执行：" + ex.Message);
                }
            }
        }
        int port = args.Length > 2 ? int.Parse(args[2]) : 1433;
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server 替身监听 127.0.0.1:" + port);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        using (BinaryReader reader = new BinaryReader(client.GetStream()))
        {
            Stream stream = reader.BaseStream;
            byte type;
            byte[] message;
            try
            {
                while ((message = ReadMessage(reader, out type)) != null)
                {
                    // A LOGIN7 always gets a success reply here, with user, password and database
                    // left unchecked, unlike SQL Server, which checks them.
                    if (type == 0x12) Send(stream, PreloginReply());
                    else if (type == 0x10) Send(stream, LoginReply());
                    else if (type == 0x01) Send(stream, RunBatch(Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0))));
                    else return;
                }
            }
            catch (IOException)
            {
            }
        }
    }

    //读取一条完整的消息（可能由多个包组成，状态位 0x01 表示最后一个包）；连接关闭时返回 null
    static byte[] ReadMessage(BinaryReader reader, out byte type)
    {
        MemoryStream message = new MemoryStream();
        type = 0;
        while (true)
        {
            byte[] header = reader.ReadBytes(8);
            if (header.Length < 8) return null;
            type = header[0];
            byte[] body = reader.ReadBytes((header[2] << 8 | header[3]) - 8);
            message.Write(body, 0, body.Length);
            if ((header[1] & 0x01) != 0) return message.ToArray();
        }
    }

    //按 4096 字节分包发送，类型 0x04（表格结果）
    static void Send(Stream stream, byte[] data)
    {
        int offset = 0, packetId = 1;
        do
        {
            int size = Math.Min(4096 - 8, data.Length - offset);
            bool last = offset + size >= data.Length;
            byte[] packet = new byte[size + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((size + 8) >> 8);
            packet[3] = (byte)(size + 8);
            packet[6] = (byte)packetId++;
            Buffer.BlockCopy(data, offset, packet, 8, size);
            stream.Write(packet, 0, packet.Length);
            offset += size;
        } while (offset < data.Length);
    }

    static byte[] PreloginReply()
    {
        //选项：VERSION、ENCRYPTION = 0x02（不支持加密）、INSTOPT = 0、MARS = 0
        byte[][] options = { new byte[] { 15, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[] { 0x00 } };
        byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
        MemoryStream ms = new MemoryStream();
        int offset = tokens.Length * 5 + 1;
        for (int i = 0; i < tokens.Length; i++)
        {
            ms.Write(new byte[] { tokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length }, 0, 5);
            offset += options[i].Length;
        }
        ms.WriteByte(0xFF);
        foreach (byte[] option in options) ms.Write(option, 0, option.Length);
        return ms.ToArray();
    }

    static byte[] LoginReply()
    {
        BinaryWriter w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
        byte[] name = Encoding.Unicode.GetBytes("SQL Server stand-in");
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
        w.Write((byte)0x01);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        w.Write((byte)(name.Length / 2));
        w.Write(name);
        w.Write(new byte[] { 15, 0, 0, 0 });
        WriteDone(w, 0x00, 0, 0);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    static void WriteDone(BinaryWriter w, ushort status, ushort command, long count)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write(command);
        w.Write(count);
    }

    static byte[] RunBatch(string sql)
    {
        BinaryWriter w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
        List<string> statements = Split(sql);
        lock (dbLock)
        {
            for (int i = 0; i < statements.Count; i++)
            {
                string statement = statements[i];
                string verb = statement.Split(new char[] { ' ', '\t', '\r', '\n', '(' }, 2)[0].ToLowerInvariant();
                ushort more = (ushort)(i < statements.Count - 1 ? 0x01 : 0x00);
                try
                {
                    if (verb == "exec" || verb == "execute")
                    {
                        string name = statement.Substring(verb.Length).Trim().Split(' ', '\t', '\r', '\n')[0];
                        WriteError(w, 2812, "Could not find stored procedure '" + name + "'.");
                        break;
                    }
                    using (SqliteCommand cmd = new SqliteCommand(Translate(statement), db))
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        long rows = 0;
                        if (reader.FieldCount > 0)
                        {
                            WriteColumns(w, reader);
                            while (reader.Read())
                            {
                                WriteRow(w, reader);
                                rows++;
                            }
                        }
                        else
                        {
                            rows = reader.RecordsAffected;
                        }
                        ushort command = verb == "insert" ? (ushort)0xC3 : verb == "delete" ? (ushort)0xC4 : verb == "update" ? (ushort)0xC5 : (ushort)0xC1;
                        WriteDone(w, (ushort)(0x10 | more), command, rows);
                    }
                }
                catch (SqliteException ex)
                {
                    // Every SQLite error other than a missing table is reported as number 50000
                    // and ends the batch. SQL Server reports a distinct number for each kind of
                    // error and goes on with the batch after many statement-level errors.
                    WriteError(w, ex.Message.Contains("no such table") ? 208 : 50000, ex.Message);
                    break;
                }
            }
        }
        if (statements.Count == 0) WriteDone(w, 0x00, 0xC1, 0);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    //出错：ERROR 令牌之后用 DONE_ERROR 结束本批
    static void WriteError(BinaryWriter w, int number, string message)
    {
        byte[] text = Encoding.Unicode.GetBytes(message);
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
        w.Write(number);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)(text.Length / 2));
        w.Write(text);
        w.Write((byte)0);
        w.Write((byte)0);
        w.Write(1);
        WriteDone(w, 0x02, 0xC1, 0);
    }

    //所有列都以 NVARCHAR(4000) 返回
    static void WriteColumns(BinaryWriter w, SqliteDataReader reader)
    {
        w.Write((byte)0x81);
        w.Write((ushort)reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            w.Write(0);
            w.Write((ushort)0x0001);
            w.Write((byte)0xE7);
            w.Write((ushort)8000);
            w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
            byte[] name = Encoding.Unicode.GetBytes(reader.GetName(i));
            w.Write((byte)(name.Length / 2));
            w.Write(name);
        }
    }

    static void WriteRow(BinaryWriter w, SqliteDataReader reader)
    {
        w.Write((byte)0xD1);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            if (reader.IsDBNull(i))
            {
                w.Write((ushort)0xFFFF);
                continue;
            }
            byte[] value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture));
            w.Write((ushort)value.Length);
            w.Write(value);
        }
    }

    //把一批 T-SQL 拆成语句：在引号和括号之外的 delete/insert/select/update/exec 处断开
    static List<string> Split(string sql)
    {
        List<string> statements = new List<string>();
        int depth = 0, start = 0;
        bool quoted = false;
        for (int i = 0; i < sql.Length; i++)
        {
            char c = sql[i];
            if (c == '\'') quoted = !quoted;
            else if (quoted) continue;
            else if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (depth == 0 && i > start && !IsWordChar(sql[i - 1]) && Regex.IsMatch(sql.Substring(i), @"^(delete|insert|select|update|exec)\b", RegexOptions.IgnoreCase))
            {
                Add(statements, sql.Substring(start, i - start));
                start = i;
            }
        }
        Add(statements, sql.Substring(start));
        return statements;
    }

    static void Add(List<string> statements, string statement)
    {
        if (statement.Trim() != "") statements.Add(statement.Trim());
    }

    static bool IsWordChar(char c)
    {
        return char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#';
    }

    //T-SQL 到 SQLite：SCOPE_IDENTITY() 和自增列
    static string Translate(string sql)
    {
        sql = Regex.Replace(sql, @"SCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", RegexOptions.IgnoreCase);
        return Regex.Replace(sql, @"\bint\s+identity\s*\([^)]*\)\s*primary\s+key", "integer primary key autoincrement", RegexOptions.IgnoreCase);
    }
}
