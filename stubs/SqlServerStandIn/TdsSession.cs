// Stand-in for the Mirovel DMS's SQL Server, written for this project: it is not the real server.
// One client connection: reads TDS requests, runs their statements on MariaDB, writes the answers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using MySql.Data.MySqlClient;

namespace SqlServerStandIn
{
    /// <summary>
    /// Unlike SQL Server, a session never sets up TLS on its stream and accepts any login. It reads
    /// nothing of LOGIN7 but the database name, so the packet size the client asks for is ignored
    /// and answers always use 4096-byte packets. Each statement runs through SqlRewriter on the
    /// session's own MariaDB connection, so T-SQL behaviour holds only as far as that rewrite
    /// carries it.
    /// </summary>
    internal sealed class TdsSession
    {
        private const int PacketSize = 4096;
        private const int SpExecuteSql = 10;

        private readonly TcpClient client;
        private readonly Stream stream;
        private readonly string mariaDbConnectionString;
        private MySqlConnection mariaDb;

        public TdsSession(TcpClient client, string mariaDbConnectionString)
        {
            this.client = client;
            stream = client.GetStream();
            this.mariaDbConnectionString = mariaDbConnectionString;
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte[] message = ReadMessage(out int type);
                    if (message == null)
                    {
                        break;
                    }
                    switch (type)
                    {
                        case 0x12:
                            Send(PreLoginAnswer());
                            break;
                        case 0x10:
                            Send(LoginAnswer(message));
                            break;
                        case 0x01:
                            Send(Execute(ReadBatch(message), new List<MySqlParameter>(), false));
                            break;
                        case 0x03:
                            Send(ExecuteRpc(message));
                            break;
                        case 0x06:
                            TdsWriter attention = new TdsWriter();
                            attention.Done(0xFD, 0x20, 0, 0);
                            Send(attention.ToArray());
                            break;
                        default:
                            TdsWriter unknown = new TdsWriter();
                            unknown.Error(50000, "The stand-in does not handle TDS packets of type 0x" + type.ToString("X2") + ".");
                            unknown.Done(0xFD, 0x02, 0, 0);
                            Send(unknown.ToArray());
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // The client went away or sent something unreadable: this connection ends.
            }
            finally
            {
                Close();
            }
        }

        public void Close()
        {
            try
            {
                client.Close();
            }
            catch (Exception)
            {
            }
            try
            {
                mariaDb?.Dispose();
            }
            catch (Exception)
            {
            }
        }

        #region Packets

        /// <summary>Reads packets up to the one with the EOM status bit; null when the client closed.</summary>
        private byte[] ReadMessage(out int type)
        {
            type = 0;
            MemoryStream payload = new MemoryStream();
            byte[] header = new byte[8];
            while (true)
            {
                if (!ReadExactly(header, 8))
                {
                    return null;
                }
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = new byte[length - 8];
                if (!ReadExactly(body, body.Length))
                {
                    return null;
                }
                payload.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return payload.ToArray();
                }
            }
        }

        private bool ReadExactly(byte[] target, int count)
        {
            int done = 0;
            while (done < count)
            {
                int read = stream.Read(target, done, count - done);
                if (read <= 0)
                {
                    return false;
                }
                done += read;
            }
            return true;
        }

        /// <summary>Sends one response message, split into packets of at most PacketSize bytes.</summary>
        private void Send(byte[] data)
        {
            int offset = 0;
            int packetId = 1;
            do
            {
                int chunk = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + chunk >= data.Length;
                byte[] packet = new byte[chunk + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((chunk + 8) >> 8);
                packet[3] = (byte)(chunk + 8);
                packet[5] = 0x33;
                packet[6] = (byte)packetId;
                Buffer.BlockCopy(data, offset, packet, 8, chunk);
                stream.Write(packet, 0, packet.Length);
                offset += chunk;
                packetId++;
            }
            while (offset < data.Length);
            stream.Flush();
        }

        #endregion

        #region Login

        private static byte[] PreLoginAnswer()
        {
            // Options VERSION, ENCRYPTION, INSTOPT, THREADID, MARS, then the terminator.
            byte[][] values =
            {
                new byte[] { 16, 0, 0x10, 0x00, 0, 0 },
                new byte[] { 0x02 },
                new byte[] { 0x00 },
                new byte[0],
                new byte[] { 0x00 },
            };
            TdsWriter writer = new TdsWriter();
            int offset = values.Length * 5 + 1;
            for (int i = 0; i < values.Length; i++)
            {
                writer.Byte(i);
                writer.Byte(offset >> 8);
                writer.Byte(offset);
                writer.Byte(values[i].Length >> 8);
                writer.Byte(values[i].Length);
                offset += values[i].Length;
            }
            writer.Byte(0xFF);
            foreach (byte[] value in values)
            {
                writer.Bytes(value);
            }
            return writer.ToArray();
        }

        /// <summary>Any credentials pass. The database name of LOGIN7 is echoed back.</summary>
        private static byte[] LoginAnswer(byte[] login)
        {
            string database = string.Empty;
            if (login.Length >= 72)
            {
                int offset = BitConverter.ToUInt16(login, 68);
                int length = BitConverter.ToUInt16(login, 70);
                if (offset + length * 2 <= login.Length)
                {
                    database = Encoding.Unicode.GetString(login, offset, length * 2);
                }
            }
            TdsWriter writer = new TdsWriter();
            // The name is echoed without checking that such a database exists, and the MariaDB
            // session keeps the database of its own connection string; SQL Server would refuse a
            // login to a database it does not have.
            if (database.Length > 0)
            {
                writer.EnvChange(1, database);
            }
            writer.CollationEnvChange();
            writer.LoginAck();
            writer.Done(0xFD, 0, 0, 0);
            return writer.ToArray();
        }

        #endregion

        #region Requests

        private static string ReadBatch(byte[] message)
        {
            // The ALL_HEADERS block, whose length is in the first four bytes, is skipped whole, so
            // a transaction descriptor sent there has no effect, unlike on SQL Server.
            int headers = BitConverter.ToInt32(message, 0);
            return Encoding.Unicode.GetString(message, headers, message.Length - headers);
        }

        /// <summary>sp_executesql: statement, declarations, then the named parameter values.</summary>
        private byte[] ExecuteRpc(byte[] message)
        {
            int position = BitConverter.ToInt32(message, 0);
            int nameLength = BitConverter.ToUInt16(message, position);
            position += 2;
            bool isExecuteSql;
            if (nameLength == 0xFFFF)
            {
                isExecuteSql = BitConverter.ToUInt16(message, position) == SpExecuteSql;
                position += 2;
            }
            else
            {
                string name = Encoding.Unicode.GetString(message, position, nameLength * 2);
                isExecuteSql = name.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase);
                position += nameLength * 2;
            }
            position += 2;

            string statement = null;
            List<MySqlParameter> parameters = new List<MySqlParameter>();
            try
            {
                if (!isExecuteSql)
                {
                    throw new NotSupportedException("The stand-in only runs sp_executesql requests.");
                }
                int index = 0;
                while (position < message.Length)
                {
                    int length = message[position++];
                    string name = Encoding.Unicode.GetString(message, position, length * 2);
                    position += length * 2 + 1;
                    object value = ReadValue(message, ref position);
                    // Value 0 is the statement and value 1 the parameter declaration string, which
                    // is dropped. Types come only from each value's TYPE_INFO, and OUTPUT
                    // parameters are never returned, since the answer holds no RETURNVALUE token
                    // and its RETURNSTATUS is always 0.
                    if (index == 0)
                    {
                        statement = Convert.ToString(value, CultureInfo.InvariantCulture);
                    }
                    else if (index > 1)
                    {
                        parameters.Add(new MySqlParameter(name, value));
                    }
                    index++;
                }
            }
            catch (Exception ex)
            {
                TdsWriter writer = new TdsWriter();
                writer.Error(50000, ex.Message);
                writer.Done(0xFD, 0x02, 0, 0);
                return writer.ToArray();
            }
            return Execute(statement, parameters, true);
        }

        /// <summary>Reads one parameter's TYPE_INFO and value; NULL becomes DBNull.</summary>
        private static object ReadValue(byte[] data, ref int position)
        {
            int type = data[position++];
            switch (type)
            {
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                case 0xA7: // VARCHAR
                case 0xAF: // CHAR
                case 0xA5: // VARBINARY
                case 0xAD: // BINARY
                {
                    int maxLength = BitConverter.ToUInt16(data, position);
                    position += 2;
                    if (type != 0xA5 && type != 0xAD)
                    {
                        // The five collation bytes are skipped, so DecodeBytes always decodes
                        // VARCHAR and CHAR values as Latin-1, where SQL Server would use the code
                        // page of the collation sent.
                        position += 5;
                    }
                    byte[] bytes;
                    if (maxLength == 0xFFFF)
                    {
                        bytes = ReadPlp(data, ref position);
                    }
                    else
                    {
                        int length = BitConverter.ToUInt16(data, position);
                        position += 2;
                        bytes = length == 0xFFFF ? null : Slice(data, ref position, length);
                    }
                    return DecodeBytes(type, bytes);
                }
                case 0x63: // NTEXT
                case 0x23: // TEXT
                {
                    position += 4 + 5;
                    uint length = BitConverter.ToUInt32(data, position);
                    position += 4;
                    byte[] bytes = length == uint.MaxValue ? null : Slice(data, ref position, (int)length);
                    return DecodeBytes(type == 0x63 ? 0xE7 : 0xA7, bytes);
                }
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                case 0x6F: // DATETIMN
                case 0x24: // GUID
                {
                    position++;
                    int length = data[position++];
                    if (length == 0)
                    {
                        return DBNull.Value;
                    }
                    byte[] bytes = Slice(data, ref position, length);
                    return DecodeFixed(type, bytes);
                }
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                {
                    position++;
                    position++;
                    int scale = data[position++];
                    int length = data[position++];
                    if (length == 0)
                    {
                        return DBNull.Value;
                    }
                    byte[] bytes = Slice(data, ref position, length);
                    byte[] magnitude = new byte[bytes.Length];
                    Buffer.BlockCopy(bytes, 1, magnitude, 0, bytes.Length - 1);
                    decimal value = (decimal)new BigInteger(magnitude) / (decimal)BigInteger.Pow(10, scale);
                    return bytes[0] == 1 ? value : -value;
                }
                default:
                    throw new NotSupportedException("The stand-in does not read parameters of TDS type 0x" + type.ToString("X2") + ".");
            }
        }

        private static object DecodeFixed(int type, byte[] bytes)
        {
            switch (type)
            {
                case 0x26:
                    switch (bytes.Length)
                    {
                        case 1: return (int)bytes[0];
                        case 2: return (int)BitConverter.ToInt16(bytes, 0);
                        case 4: return BitConverter.ToInt32(bytes, 0);
                        default: return BitConverter.ToInt64(bytes, 0);
                    }
                case 0x68:
                    return bytes[0] != 0;
                case 0x6D:
                    return bytes.Length == 4 ? BitConverter.ToSingle(bytes, 0) : BitConverter.ToDouble(bytes, 0);
                case 0x24:
                    return new Guid(bytes).ToString();
                default:
                    DateTime baseDate = new DateTime(1900, 1, 1);
                    if (bytes.Length == 4)
                    {
                        return baseDate.AddDays(BitConverter.ToUInt16(bytes, 0)).AddMinutes(BitConverter.ToUInt16(bytes, 2));
                    }
                    // Ticks are 1/300 s; (ticks * 10 + 1) / 3 rounds them to the nearest millisecond.
                    long ticks = BitConverter.ToUInt32(bytes, 4);
                    return baseDate.AddDays(BitConverter.ToInt32(bytes, 0)).AddMilliseconds((ticks * 10 + 1) / 3);
            }
        }

        private static object DecodeBytes(int type, byte[] bytes)
        {
            if (bytes == null)
            {
                return DBNull.Value;
            }
            if (type == 0xE7 || type == 0xEF)
            {
                return Encoding.Unicode.GetString(bytes);
            }
            if (type == 0xA7 || type == 0xAF)
            {
                return Encoding.Latin1.GetString(bytes);
            }
            return bytes;
        }

        /// <summary>PLP value: total length (all FF = NULL), then chunks until a zero-length one.</summary>
        private static byte[] ReadPlp(byte[] data, ref int position)
        {
            ulong total = BitConverter.ToUInt64(data, position);
            position += 8;
            if (total == ulong.MaxValue)
            {
                return null;
            }
            MemoryStream value = new MemoryStream();
            while (true)
            {
                int chunk = (int)BitConverter.ToUInt32(data, position);
                position += 4;
                if (chunk == 0)
                {
                    return value.ToArray();
                }
                value.Write(data, position, chunk);
                position += chunk;
            }
        }

        private static byte[] Slice(byte[] data, ref int position, int length)
        {
            byte[] bytes = new byte[length];
            Buffer.BlockCopy(data, position, bytes, 0, length);
            position += length;
            return bytes;
        }

        #endregion

        #region MariaDB

        private MySqlConnection MariaDb()
        {
            if (mariaDb != null && mariaDb.State == System.Data.ConnectionState.Open)
            {
                return mariaDb;
            }
            mariaDb?.Dispose();
            // No pooling, so the session's sql_mode never reaches another user of the same
            // connection string in this process.
            MySqlConnectionStringBuilder settings = new MySqlConnectionStringBuilder(mariaDbConnectionString)
            {
                Pooling = false,
            };
            mariaDb = new MySqlConnection(settings.ConnectionString);
            mariaDb.Open();
            // Backslashes are plain characters in T-SQL literals and LIKE patterns.
            using (MySqlCommand mode = new MySqlCommand("SET SESSION sql_mode = CONCAT(@@SESSION.sql_mode, ',NO_BACKSLASH_ESCAPES')", mariaDb))
            {
                mode.ExecuteNonQuery();
            }
            return mariaDb;
        }

        /// <summary>
        /// Runs the rewritten statement and answers with every result set it gives, or with an
        /// ERROR token; the connection stays usable either way.
        /// </summary>
        private byte[] Execute(string statement, List<MySqlParameter> parameters, bool isRpc)
        {
            List<string[]> columnSets = new List<string[]>();
            List<List<string[]>> rowSets = new List<List<string[]>>();
            int recordsAffected;
            try
            {
                using (MySqlCommand command = new MySqlCommand(SqlRewriter.Rewrite(statement), MariaDb()))
                {
                    command.Parameters.AddRange(parameters.ToArray());
                    if (parameters.Count > 0)
                    {
                        // MySql.Data escapes text-protocol parameter values with backslashes even
                        // under NO_BACKSLASH_ESCAPES; a server-side prepared statement sends them
                        // as they are.
                        command.Prepare();
                    }
                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount == 0)
                            {
                                continue;
                            }
                            string[] names = new string[reader.FieldCount];
                            for (int i = 0; i < names.Length; i++)
                            {
                                names[i] = reader.GetName(i);
                            }
                            List<string[]> rows = new List<string[]>();
                            while (reader.Read())
                            {
                                string[] row = new string[names.Length];
                                for (int i = 0; i < names.Length; i++)
                                {
                                    row[i] = ToText(reader.GetValue(i));
                                }
                                rows.Add(row);
                            }
                            columnSets.Add(names);
                            rowSets.Add(rows);
                        }
                        while (reader.NextResult());
                        recordsAffected = Math.Max(reader.RecordsAffected, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                // MariaDB's own error numbers are passed on as they are, so a client testing for
                // SQL Server error numbers sees different ones; any other failure gets 50000.
                int number = ex is MySqlException mySqlException && mySqlException.Number != 0 ? mySqlException.Number : 50000;
                TdsWriter error = new TdsWriter();
                error.Error(number, ex.Message);
                error.Done(0xFD, 0x02, 0, 0);
                return error.ToArray();
            }

            // After a batch each result set ends with DONE (more bit on all but the last); after an
            // RPC with DONEINPROC, then RETURNSTATUS and DONEPROC close the procedure.
            TdsWriter writer = new TdsWriter();
            int doneToken = isRpc ? 0xFF : 0xFD;
            for (int i = 0; i < columnSets.Count; i++)
            {
                bool more = isRpc || i < columnSets.Count - 1;
                writer.ResultSet(columnSets[i], rowSets[i]);
                writer.Done(doneToken, more ? 0x11 : 0x10, 0xC1, rowSets[i].Count);
            }
            if (columnSets.Count == 0)
            {
                writer.Done(doneToken, isRpc ? 0x11 : 0x10, 0xC5, recordsAffected);
            }
            if (isRpc)
            {
                writer.ReturnStatus(0);
                writer.Done(0xFE, 0, 0, 0);
            }
            return writer.ToArray();
        }

        private static string ToText(object value)
        {
            // Every value reaches the client as text, for example a date as 2021-03-05
            // 14:07:00.000 and bytes as 0x-prefixed hex, where SQL Server would send each column
            // in its own type.
            if (value == null || value is DBNull)
            {
                return null;
            }
            if (value is DateTime date)
            {
                return date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            if (value is double number)
            {
                return number.ToString("R", CultureInfo.InvariantCulture);
            }
            if (value is byte[] bytes)
            {
                return "0x" + Convert.ToHexString(bytes);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
