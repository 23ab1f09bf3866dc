// Stand-in for the Mirovel DMS's SQL Server, written for this project: it is not the real server.
// Builds the token stream of one TDS response (little-endian, strings in UTF-16LE).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    internal sealed class TdsWriter
    {
        /// <summary>Latin1_General_CI_AS, the collation sent in ENVCHANGE and in every NVARCHAR column.</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private const int MaxColumnChars = 4000;
        private readonly MemoryStream buffer = new MemoryStream();

        public byte[] ToArray()
        {
            return buffer.ToArray();
        }

        public void Byte(int value)
        {
            buffer.WriteByte((byte)value);
        }

        public void Bytes(byte[] value)
        {
            buffer.Write(value, 0, value.Length);
        }

        public void UInt16(int value)
        {
            Bytes(BitConverter.GetBytes((ushort)value));
        }

        public void Int32(int value)
        {
            Bytes(BitConverter.GetBytes(value));
        }

        public void UInt32(uint value)
        {
            Bytes(BitConverter.GetBytes(value));
        }

        public void UInt64(ulong value)
        {
            Bytes(BitConverter.GetBytes(value));
        }

        /// <summary>B_VARCHAR: a byte with the character count, then UTF-16LE.</summary>
        public void BVarChar(string value)
        {
            value = value ?? string.Empty;
            if (value.Length > 255)
            {
                value = value.Substring(0, 255);
            }
            Byte(value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>ENVCHANGE with a B_VARCHAR new value and an empty old value.</summary>
        public void EnvChange(int type, string newValue)
        {
            byte[] text = Encoding.Unicode.GetBytes(newValue);
            Byte(0xE3);
            UInt16(1 + 1 + text.Length + 1);
            Byte(type);
            Byte(newValue.Length);
            Bytes(text);
            Byte(0);
        }

        public void CollationEnvChange()
        {
            Byte(0xE3);
            UInt16(1 + 1 + Collation.Length + 1);
            Byte(7);
            Byte(Collation.Length);
            Bytes(Collation);
            Byte(0);
        }

        public void LoginAck()
        {
            const string programName = "Microsoft SQL Server";
            Byte(0xAD);
            UInt16(1 + 4 + 1 + programName.Length * 2 + 4);
            Byte(1);
            Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar(programName);
            Bytes(new byte[] { 16, 0, 0x10, 0x00 });
        }

        /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
        public void Done(int token, int status, int command, long rowCount)
        {
            Byte(token);
            UInt16(status);
            UInt16(command);
            UInt64((ulong)rowCount);
        }

        public void ReturnStatus(int value)
        {
            Byte(0x79);
            Int32(value);
        }

        public void Error(int number, string message)
        {
            const string serverName = "SqlServerStandIn";
            message = message ?? string.Empty;
            Byte(0xAA);
            UInt16(4 + 1 + 1 + 2 + message.Length * 2 + 1 + serverName.Length * 2 + 1 + 4);
            Int32(number);
            Byte(1);
            Byte(16);
            UInt16(message.Length);
            Bytes(Encoding.Unicode.GetBytes(message));
            BVarChar(serverName);
            BVarChar(string.Empty);
            Int32(1);
        }

        /// <summary>
        /// COLMETADATA and ROW tokens for one result set. Every column is NVARCHAR: (4000) when all
        /// its values fit, otherwise (MAX) with PLP values.
        /// </summary>
        public void ResultSet(string[] names, List<string[]> rows)
        {
            bool[] isMax = new bool[names.Length];
            foreach (string[] row in rows)
            {
                for (int i = 0; i < names.Length; i++)
                {
                    if (row[i] != null && row[i].Length > MaxColumnChars)
                    {
                        isMax[i] = true;
                    }
                }
            }

            Byte(0x81);
            UInt16(names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                UInt32(0);
                // Each column is flagged nullable only, with user type 0, whatever the MariaDB
                // column is; SQL Server sets these from the column's definition.
                UInt16(0x0001);
                Byte(0xE7);
                UInt16(isMax[i] ? 0xFFFF : MaxColumnChars * 2);
                Bytes(Collation);
                BVarChar(names[i].Length > 128 ? names[i].Substring(0, 128) : names[i]);
            }

            foreach (string[] row in rows)
            {
                Byte(0xD1);
                for (int i = 0; i < names.Length; i++)
                {
                    byte[] text = row[i] == null ? null : Encoding.Unicode.GetBytes(row[i]);
                    if (isMax[i])
                    {
                        if (text == null)
                        {
                            UInt64(ulong.MaxValue);
                            continue;
                        }
                        UInt64((ulong)text.Length);
                        if (text.Length > 0)
                        {
                            UInt32((uint)text.Length);
                            Bytes(text);
                        }
                        UInt32(0);
                    }
                    else if (text == null)
                    {
                        UInt16(0xFFFF);
                    }
                    else
                    {
                        UInt16(text.Length);
                        Bytes(text);
                    }
                }
            }
        }
    }
}
