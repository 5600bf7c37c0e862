// Stand-in for SQL Server (not rebuilt here): speaks enough TDS 7.4 on loopback for Mono's
// System.Data.SqlClient and hands the SQL to SQLite, one database file per database name.
// Settings (environment): SQL_SERVER_PORT (default 11433), SQL_SERVER_VERSION (default 12.0.2000;
// the client's ServerVersion is made from it), SQL_SERVER_DATA (folder for the database files).
// Prelogin is answered without encryption. LOGIN7 is accepted for SQL logins and for integrated
// ones: the SSPI token is taken, not checked (the sign-in service is not rebuilt).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

class SqlServer
{
	static string _data;
	static Version _version;

	static void Main()
	{
		int port = int.Parse(Environment.GetEnvironmentVariable("SQL_SERVER_PORT") ?? "11433");
		_version = new Version(Environment.GetEnvironmentVariable("SQL_SERVER_VERSION") ?? "12.0.2000");
		_data = Environment.GetEnvironmentVariable("SQL_SERVER_DATA") ?? Path.Combine(Path.GetTempPath(), "sqlserver");
		Directory.CreateDirectory(_data);
		var listener = new TcpListener(IPAddress.Loopback, port);
		listener.Start();
		Console.WriteLine("SQL Server stand-in " + _version + " on 127.0.0.1:" + port);
		while (true)
		{
			TcpClient client = listener.AcceptTcpClient();
			new Thread(() => new Session(client.GetStream()).Run()) { IsBackground = true }.Start();
		}
	}

	class Session
	{
		readonly Stream _stream;
		SqliteConnection _db;
		SqliteTransaction _transaction;
		long _transactionId;

		public Session(Stream stream)
		{
			_stream = stream;
		}

		public void Run()
		{
			try
			{
				byte type;
				byte[] message;
				while ((message = ReadMessage(out type)) != null)
				{
					switch (type)
					{
						case 0x12: Send(PreLogin()); break;
						case 0x10: Send(Login(message)); break;
						case 0x01:
							int headers = AllHeaders(message);
							Send(Batch(Encoding.Unicode.GetString(message, headers, message.Length - headers)));
							break;
						case 0x0E: Send(TransactionRequest(message)); break;
						case 0x06: Send(Done(0x20, 0)); break;
						default: Send(Error(50000, 16, "Request type " + type + " is not supported")); break;
					}
				}
			}
			catch (Exception e)
			{
				if (!(e is IOException))
					Console.Error.WriteLine(e);
			}
			finally
			{
				_db?.Dispose();
				_stream.Dispose();
			}
		}

		/// <summary>One request, put together from its packets; null at the end of the stream.</summary>
		byte[] ReadMessage(out byte type)
		{
			var message = new MemoryStream();
			type = 0;
			while (true)
			{
				byte[] header = ReadExactly(8);
				if (header == null)
					return null;
				type = header[0];
				message.Write(ReadExactly((header[2] << 8 | header[3]) - 8), 0, (header[2] << 8 | header[3]) - 8);
				if ((header[1] & 0x01) != 0)
					return message.ToArray();
			}
		}

		byte[] ReadExactly(int count)
		{
			var buffer = new byte[count];
			for (int read = 0, n; read < count; read += n)
				if ((n = _stream.Read(buffer, read, count - read)) == 0)
					return null;
			return buffer;
		}

		/// <summary>A tabular result, in packets of at most 4096 bytes.</summary>
		void Send(byte[] body)
		{
			int offset = 0;
			byte packet = 1;
			do
			{
				int length = Math.Min(4096 - 8, body.Length - offset);
				bool last = offset + length == body.Length;
				_stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 }, 0, 8);
				_stream.Write(body, offset, length);
				offset += length;
			}
			while (offset < body.Length);
			_stream.Flush();
		}

		static byte[] PreLogin()
		{
			// VERSION (6 bytes), ENCRYPTION = NOT_SUP, INSTOPT, THREADID (empty), MARS off.
			var options = new[] { new byte[] { 0, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
			var body = new List<byte>();
			int offset = options.Length * 5 + 1;
			for (int i = 0; i < options.Length; i++)
			{
				body.AddRange(new[] { (byte)i, (byte)(offset >> 8), (byte)offset, (byte)(options[i].Length >> 8), (byte)options[i].Length });
				offset += options[i].Length;
			}
			body.Add(0xFF);
			foreach (byte[] option in options)
				body.AddRange(option);
			return body.ToArray();
		}

		byte[] Login(byte[] login)
		{
			// The database name's offset and length (in characters) sit at 68 and 70 of LOGIN7.
			int offset = BitConverter.ToUInt16(login, 68), length = BitConverter.ToUInt16(login, 70);
			string database = length == 0 ? "master" : Encoding.Unicode.GetString(login, offset, length * 2);
			_db = new SqliteConnection("Data Source=" + Path.Combine(_data, database + ".db"));
			_db.Open();

			var w = new Tokens();
			w.EnvChange(1, Encoding.Unicode.GetBytes(database), Encoding.Unicode.GetBytes(database), true);
			w.EnvChange(7, new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[0], false);
			w.EnvChange(4, Encoding.Unicode.GetBytes("4096"), Encoding.Unicode.GetBytes("4096"), true);
			byte[] name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
			w.Byte(0xAD);
			w.UShort(1 + 4 + 1 + name.Length + 4);
			w.Byte(1);
			w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
			w.Byte((byte)(name.Length / 2));
			w.Bytes(name);
			w.Bytes(new[] { (byte)_version.Major, (byte)_version.Minor, (byte)(_version.Build >> 8), (byte)_version.Build });
			w.Done(0, 0);
			return w.ToArray();
		}

		/// <summary>The length of the ALL_HEADERS block that starts a batch or transaction request.</summary>
		static int AllHeaders(byte[] message)
		{
			return BitConverter.ToInt32(message, 0);
		}

		byte[] Batch(string sql)
		{
			var w = new Tokens();
			try
			{
				using (var command = new SqliteCommand(sql, _db, _transaction))
				using (SqliteDataReader reader = command.ExecuteReader())
				{
					do
					{
						if (reader.FieldCount > 0)
							ResultSet(reader, w);
					}
					while (reader.NextResult());
					reader.Close();
					w.Done(0x10, Math.Max(reader.RecordsAffected, 0), 0);
				}
			}
			catch (SqliteException e)
			{
				// A syntax error is reported as SQL Server does (class 15, number 170), anything else as class 16.
				bool syntax = e.Message.Contains("syntax error");
				w.Error(syntax ? 170 : 50000, syntax ? (byte)15 : (byte)16, e.Message);
			}
			return w.ToArray();
		}

		/// <summary>Column metadata from the values (int where all fit, bigint, float, else nvarchar), then the rows.</summary>
		static void ResultSet(SqliteDataReader reader, Tokens w)
		{
			var rows = new List<object[]>();
			while (reader.Read())
			{
				var row = new object[reader.FieldCount];
				reader.GetValues(row);
				rows.Add(row);
			}
			var types = new byte[reader.FieldCount];
			w.Byte(0x81);
			w.UShort(reader.FieldCount);
			for (int c = 0; c < reader.FieldCount; c++)
			{
				bool any = false, integers = true, ints = true, numbers = true;
				foreach (object[] row in rows)
				{
					object v = row[c];
					if (v is DBNull)
						continue;
					any = true;
					integers &= v is long;
					ints &= v is long && (long)v >= int.MinValue && (long)v <= int.MaxValue;
					numbers &= v is long || v is double;
				}
				types[c] = !any ? (byte)'s' : ints ? (byte)'i' : integers ? (byte)'l' : numbers ? (byte)'f' : (byte)'s';
				w.Bytes(new byte[] { 0, 0, 0, 0, 1, 0 });
				if (types[c] == 's')
				{
					w.Byte(0xE7);
					w.UShort(8000);
					w.Bytes(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
				}
				else
				{
					w.Byte(types[c] == 'f' ? (byte)0x6D : (byte)0x26);
					w.Byte(types[c] == 'i' ? (byte)4 : (byte)8);
				}
				w.BVarChar(reader.GetName(c));
			}
			foreach (object[] row in rows)
			{
				w.Byte(0xD1);
				for (int c = 0; c < row.Length; c++)
				{
					object v = row[c];
					if (types[c] == 's')
					{
						if (v is DBNull)
							w.UShort(0xFFFF);
						else
						{
							byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
							w.UShort(text.Length);
							w.Bytes(text);
						}
					}
					else if (v is DBNull)
						w.Byte(0);
					else if (types[c] == 'i')
					{
						w.Byte(4);
						w.Bytes(BitConverter.GetBytes((int)(long)v));
					}
					else
					{
						w.Byte(8);
						w.Bytes(types[c] == 'l' ? BitConverter.GetBytes((long)v) : BitConverter.GetBytes(Convert.ToDouble(v)));
					}
				}
			}
			w.Done(0x10 | 0x01, rows.Count, 0xC1);
		}

		/// <summary>Transaction manager requests: begin (with isolation level and name), commit, rollback.</summary>
		byte[] TransactionRequest(byte[] message)
		{
			int request = BitConverter.ToUInt16(message, AllHeaders(message));
			var w = new Tokens();
			byte[] descriptor = BitConverter.GetBytes(_transactionId);
			if (request == 5)
			{
				_transaction = _db.BeginTransaction();
				descriptor = BitConverter.GetBytes(++_transactionId);
				w.EnvChange(8, descriptor, new byte[0], false);
			}
			else if ((request == 7 || request == 8) && _transaction != null)
			{
				if (request == 7)
					_transaction.Commit();
				else
					_transaction.Rollback();
				_transaction = null;
				w.EnvChange(request == 7 ? (byte)9 : (byte)10, new byte[0], descriptor, false);
			}
			else
			{
				w.Error(50000, 16, "No transaction is active for request " + request);
				return w.ToArray();
			}
			w.Done(0, 0);
			return w.ToArray();
		}

		static byte[] Done(ushort status, long count)
		{
			var w = new Tokens();
			w.Done(status, count);
			return w.ToArray();
		}

		static byte[] Error(int number, byte level, string text)
		{
			var w = new Tokens();
			w.Error(number, level, text);
			return w.ToArray();
		}
	}

	/// <summary>Writes TDS tokens (little-endian).</summary>
	class Tokens
	{
		readonly MemoryStream _out = new MemoryStream();

		public void Byte(byte b) { _out.WriteByte(b); }
		public void Bytes(byte[] b) { _out.Write(b, 0, b.Length); }
		public void UShort(int v) { Bytes(BitConverter.GetBytes((ushort)v)); }
		public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
		public byte[] ToArray() { return _out.ToArray(); }

		/// <summary>ENVCHANGE: new and old values as B_VARCHAR (text, length in characters) or B_VARBYTE.</summary>
		public void EnvChange(byte type, byte[] newValue, byte[] oldValue, bool text)
		{
			Byte(0xE3);
			UShort(3 + newValue.Length + oldValue.Length);
			Byte(type);
			Byte((byte)(text ? newValue.Length / 2 : newValue.Length));
			Bytes(newValue);
			Byte((byte)(text ? oldValue.Length / 2 : oldValue.Length));
			Bytes(oldValue);
		}

		/// <summary>ERROR, then the DONE that ends the failed request.</summary>
		public void Error(int number, byte level, string message)
		{
			byte[] text = Encoding.Unicode.GetBytes(message), server = Encoding.Unicode.GetBytes("stand-in");
			Byte(0xAA);
			UShort(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4);
			Bytes(BitConverter.GetBytes(number));
			Byte(1);
			Byte(level);
			UShort(text.Length / 2);
			Bytes(text);
			Byte((byte)(server.Length / 2));
			Bytes(server);
			Byte(0);
			Bytes(BitConverter.GetBytes(1));
			Done(0x02, 0);
		}

		/// <summary>DONE; the client counts rows for a statement other than SELECT (0xC1) only.</summary>
		public void Done(ushort status, long count, ushort command = 0)
		{
			Byte(0xFD);
			UShort(status);
			UShort(command);
			Bytes(BitConverter.GetBytes(count));
		}
	}
}
