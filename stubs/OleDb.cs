// Stand-in for the Jet (.xls) and ACE (.xlsx) OLE DB providers, which are Windows parts: Mono's
// System.Data.OleDb throws NotImplementedException. Compiled into XlsToCsv.dll off Windows only,
// with just what Convertor calls; the package ExcelDataReader reads the workbook.
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using ExcelDataReader;

namespace System.Data.OleDb
{
	/// <summary>
	/// Schema kinds that GetOleDbSchemaTable understands: only the table list.
	/// </summary>
	internal static class OleDbSchemaGuid
	{
		public static readonly Guid Tables = new Guid("c8b52229-5cf3-11ce-ade5-00aa0044773d");
	}

	/// <summary>
	/// Opens the workbook named by the Data Source of the connection string and holds each
	/// worksheet as a table, in workbook order.
	/// </summary>
	internal class OleDbConnection
	{
		private readonly string fDataSource;
		internal readonly List<DataTable> Sheets = new List<DataTable>();

		public OleDbConnection(string connectionString)
		{
			fDataSource = (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"];
		}

		public ConnectionState State { get; private set; }

		/// <summary>
		/// Reads every worksheet; throws when the file cannot be read as a workbook.
		/// </summary>
		public void Open()
		{
			Sheets.Clear();
			using (FileStream stream = File.OpenRead(fDataSource))
			using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
			{
				do
				{
					DataTable table = new DataTable(reader.Name);
					while (reader.Read())
					{
						while (table.Columns.Count < reader.FieldCount) table.Columns.Add("F" + (table.Columns.Count + 1), typeof(object));
						DataRow row = table.NewRow();
						for (int i = 0; i < reader.FieldCount; i++) row[i] = reader.GetValue(i) ?? DBNull.Value;
						table.Rows.Add(row);
					}
					Sheets.Add(table);
				} while (reader.NextResult());
			}
			State = ConnectionState.Open;
		}

		public void Close()
		{
			State = ConnectionState.Closed;
		}

		/// <summary>
		/// One TABLE_NAME row a worksheet, named as the providers name them: the sheet name plus
		/// '$', in single quotes with inner quotes doubled unless it holds only letters, digits and '_'.
		/// </summary>
		public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
		{
			DataTable result = new DataTable();
			result.Columns.Add("TABLE_NAME", typeof(string));
			foreach (DataTable sheet in Sheets)
			{
				string name = sheet.TableName + "$";
				result.Rows.Add(Regex.IsMatch(sheet.TableName, @"^\w*$") ? name : "'" + name.Replace("'", "''") + "'");
			}
			return result;
		}
	}

	internal class OleDbCommand
	{
		public OleDbCommand(string commandText, OleDbConnection connection)
		{
			CommandText = commandText;
			Connection = connection;
		}

		public string CommandText { get; private set; }
		public OleDbConnection Connection { get; private set; }
		public CommandType CommandType { get; set; }
	}

	internal class OleDbDataAdapter
	{
		private readonly OleDbCommand fCommand;

		public OleDbDataAdapter(OleDbCommand command)
		{
			fCommand = command;
		}

		/// <summary>
		/// Runs SELECT * FROM [sheet$] or ['sheet$'], inner quotes single or doubled, and copies
		/// that worksheet's rows; throws when no worksheet has that name.
		/// </summary>
		public int Fill(DataTable dataTable)
		{
			Match match = Regex.Match(fCommand.CommandText, @"^SELECT \* FROM \[(?:'(.*)\$'|(.*)\$)\]$", RegexOptions.IgnoreCase);
			if (!match.Success) throw new InvalidOperationException("Unsupported command: " + fCommand.CommandText);
			string name = (match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value).Replace("''", "'");
			foreach (DataTable sheet in fCommand.Connection.Sheets)
			{
				if (string.Equals(sheet.TableName, name, StringComparison.OrdinalIgnoreCase))
				{
					dataTable.Merge(sheet);
					return sheet.Rows.Count;
				}
			}
			throw new InvalidOperationException("No worksheet named " + name);
		}
	}
}
