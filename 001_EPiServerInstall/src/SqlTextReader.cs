/*
 * Splits a SQL script stream into batches at lines holding only "go", in any case. Blank lines and
 * lines ending in "-- IGNORE" are dropped. Each ReadSql call returns the next batch with lines
 * joined by "\n", or null once the stream is used up.
 */
using System;
using System.IO;
using System.Text;

namespace EPiServer.Install
{
	internal class SqlTextReader : TextReader
	{
		private StreamReader _reader;

		public SqlTextReader(Stream stream)
		{
			_reader = new StreamReader(stream);
			// Rewinds so every script is read from its start, even if the caller has already
			// written or read the stream.
			stream.Position = 0;
		}

		public string ReadSql()
		{
			string line = null;
			StringBuilder sql = new StringBuilder();

			while ((line = _reader.ReadLine()) != null)
			{
				if (String.Compare(line.Trim(), "go", true) == 0)
				{
					// all our sql scripts begin with "go" so that's ok.
					if (sql.Length > 0)
					{
						break;
					}
					else
					{
						continue;
					}
				}

				if (line.Trim().Length > 0 && !line.EndsWith("-- IGNORE"))
				{
					sql.AppendFormat("{0}\n", line);
				}
			}

			if (sql.Length == 0)
			{
				return null;
			}
			return sql.ToString();
		}
	}
}
