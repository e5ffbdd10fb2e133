/*
 * Converts one worksheet of an .xls or .xlsx workbook into a delimited text file through OLE DB,
 * and gives COM clients sheet listing, settings, code page and update lookups. SetValue stores
 * named settings in fields, and the conversion reads them later. DoConvert calls
 * convertExcelToCSV, which opens a connection from BuildConnectionString and picks the first valid
 * sheet when none is named. It then fills a DataTable and passes each cell through the newline,
 * Excel, CSV or DSV steps chosen by the rule set. Conversion failures come back to the caller as
 * negative integer codes, and the network methods run only when the connected-state check
 * succeeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;
using Microsoft.Win32;

namespace XlsToCsv
{
	/// <summary>
	/// COM registration: no class interface is generated, so clients reach the members through
	/// IConvertor under this ProgId.
	/// </summary>
	[ComVisible(true)]
	[ComDefaultInterface(typeof(IConvertor))]
	[ClassInterface(ClassInterfaceType.None)]
	[ProgId("QuaveDex.XlsToCsv.Convertor")]
	public class Convertor : IConvertor
	{
		// This class provides an interface for ADO.NET to Excel (XLS or XLSX)

		

		private const int Never = 0;
		/// <summary>
		/// With Never above, these are the modes for the Excel, CSV and DSV compliance settings.
		/// Never leaves a cell unchanged, Always forces Excel or CSV wrapping of every cell, and
		/// Optional wraps only when a sub-flag and a content test agree. MakeDSVCompliant checks
		/// only for Never, so there Always acts like Optional.
		/// </summary>
		private const int Always = 1;
		private const int Optional = 2;

		/// <summary>
		/// Per-character DSV handling: Escape puts fEscape before the character (or doubles fEscape
		/// itself), and CEscape writes backslash sequences such as \n or \t. Values that a case
		/// does not test for, including Ignore, leave the character unchanged.
		/// </summary>
		private const int Ignore = 0;
		private const int Escape = 1;
		private const int CEscape = 2;


		/// <summary>
		/// Values of fRuleSet: RS_Excel and RS_ExcelCSV run MakeExcelCompliant, RS_CSV and
		/// RS_ExcelCSV run MakeCSVCompliant, and RS_DSV runs MakeDSVCompliant. RS_No, or any other
		/// number, only gets newline normalisation.
		/// </summary>
		private const int RS_No = 0;
		private const int RS_CSV = 1;
		private const int RS_Excel = 2;
		private const int RS_ExcelCSV = 3;
		private const int RS_DSV = 4;

		/// <summary>
		/// A maxscanlines of 0 means BuildConnectionString adds no MAXSCANROWS entry.
		/// </summary>
		private const string defaultQuoteChar = "'";
		private const string defaultEscapeChar = "\\";
		private const int defaultRuleSet = RS_CSV;
		private const int defaultMaxScanLines = 0;

		/// <summary>
		/// Set when the instance is created; SendStats reports the whole seconds elapsed since
		/// then.
		/// </summary>
		private DateTime StartTime = DateTime.Now;

		/// <summary>
		/// The concrete subclass thrown decides which negative code DoConvert returns; an unlisted
		/// exception type maps to -4.
		/// </summary>
		private class QuaveDexException : Exception
		{
			public QuaveDexException(string descr, Exception e) : base(descr, e)
			{
			}
		}
		private class ConvertorException : QuaveDexException
		{
			public ConvertorException(string descr, Exception e) : base(descr, e)
			{
			}
		}
		private class SheetNotFoundException : ConvertorException
		{
			public SheetNotFoundException(string descr, Exception e) : base(descr, e)
			{
			}
		}
		private class FileCreationException : ConvertorException
		{
			public FileCreationException(string descr, Exception e) : base(descr, e)
			{
			}
		}
		private class SheetEmptyException : ConvertorException
		{
			public SheetEmptyException(string descr, Exception e) : base(descr, e)
			{
			}
		}
		private class OLEDBException : ConvertorException
		{
			public OLEDBException(string descr, Exception e) : base(descr, e)
			{
			}
		}
		private class UnsupportedException : ConvertorException
		{
			public UnsupportedException(string descr, Exception e) : base(descr, e)
			{
			}
		}

		/// <summary>
		/// Settings read during conversion, changed only through SetValue; the delimiter defaults
		/// to the current culture's list separator.
		/// </summary>
		private int fRuleSet = defaultRuleSet;
		private string fDelimiter = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
		private string fQuote = defaultQuoteChar;
		private string fEscape = defaultEscapeChar;
		private string fNewline = "\r\n";
		private int fMaxScanLines = defaultMaxScanLines;
		/// <summary>
		/// Normalisation rewrites every line break inside a cell to fNewline; fNewlineAtEOF decides
		/// whether the last row also gets fNewline.
		/// </summary>
		private bool fNewlineNormalize = true;
		private bool fNewlineAtEOF = false;

		/// <summary>
		/// The sub-flags below are consulted only when fCSVCompliance is Optional.
		/// </summary>
		private int fCSVCompliance = Optional;
		private bool fCSVCompliance_ExcelFormatted = true;
		private bool fCSVCompliance_Delimiter = true;
		private bool fCSVCompliance_Quote = true;
		private bool fCSVCompliance_Newline = true;
		private bool fCSVCompliance_LTSpaces = true;
		private bool fCSVCompliance_Empty = true;


		/// <summary>
		/// Because the default is Never, RS_Excel changes nothing until excelcompliance is set.
		/// </summary>
		private int fExcelCompliance = Never;
		private bool fExcelCompliance_LeadingZeroes = false;
		private bool fExcelCompliance_LeadingSpaces = false;


		private int fDSVCompliance = Optional;
		private int fDSVCompliance_Delimiter = Escape;
		private int fDSVCompliance_Escape = Escape;
		private int fDSVCompliance_Newline = CEscape;
		private int fDSVCompliance_Tab = CEscape;

		/// <summary>
		/// The system default code page, used again by SetValue when a given code page is rejected.
		/// </summary>
		private int fCodePage = Encoding.Default.CodePage;
        
		public Convertor()
		{ }

		/// <summary>
		/// Imported from wininet; only its boolean result is used, through IsInternetConnected.
		/// </summary>
		[DllImport("wininet.dll", SetLastError=true)]
		private static extern bool InternetGetConnectedState(out int lpdwFlags, int dwReserved);
        

		private bool IsInternetConnected
		{
			get
			{
				int flags;
				return InternetGetConnectedState(out flags, 0);
			}
		}



		#region interface functions
		/// <summary>
		/// Keys are matched case-insensitively through ToLower, and unknown keys return false. A
		/// failed TryParse still writes 0 or false into the field. For example, SetValue("ruleset",
		/// "abc") returns false and leaves fRuleSet at 0, which is RS_No.
		/// </summary>
		public bool SetValue(string item, string value)
		{
			// An empty value is rejected before any field changes, so an empty delimiter or quote
			// cannot be set.
			if (value == string.Empty) return false;
			switch (item.ToLower())
			{
				case "ruleset":
					return int.TryParse(value, out fRuleSet);
				case "maxscanlines":
					return int.TryParse(value, out fMaxScanLines);
				case "delimiter":
					fDelimiter = value;
					return true;
				case "quote":
					fQuote = value;
					return true;
				case "escape":
					fEscape = value;
					return true;
				case "newline":
					fNewline = value;
					return true;
				case "newlinenormalization":
					return bool.TryParse(value, out fNewlineNormalize);
				case "newlineateof":
					return bool.TryParse(value, out fNewlineAtEOF);
				case "excelcompliance":
					return int.TryParse(value, out fExcelCompliance);
				case "excelcompliance_leadingzeroes":
					return bool.TryParse(value, out fExcelCompliance_LeadingZeroes);
				case "excelcompliance_leadingspaces":
					return bool.TryParse(value, out fExcelCompliance_LeadingSpaces);
				case "csvcompliance":
					return int.TryParse(value, out fCSVCompliance);
				case "csvcompliance_excelformatted":
					return bool.TryParse(value, out fCSVCompliance_ExcelFormatted);
				case "csvcompliance_delimiter":
					return bool.TryParse(value, out fCSVCompliance_Delimiter);
				case "csvcompliance_quote":
					return bool.TryParse(value, out fCSVCompliance_Quote);
				case "csvcompliance_newline":
					return bool.TryParse(value, out fCSVCompliance_Newline);
				case "csvcompliance_ltspaces":
					return bool.TryParse(value, out fCSVCompliance_LTSpaces);
				case "csvcompliance_empty":
					return bool.TryParse(value, out fCSVCompliance_Empty);
				case "dsvcompliance":
					return int.TryParse(value, out fDSVCompliance);
				case "dsvcompliance_delimiter":
					return int.TryParse(value, out fDSVCompliance_Delimiter);
				case "dsvcompliance_escape":
					return int.TryParse(value, out fDSVCompliance_Escape);
				case "dsvcompliance_newline":
					return int.TryParse(value, out fDSVCompliance_Newline);
				case "dsvcompliance_tab":
					return int.TryParse(value, out fDSVCompliance_Tab);
				case "codepage":
					// The code page is checked by building its encoding. An unknown or non-numeric
					// value resets fCodePage to the system default and returns false.
					if (IsSystemCodePageValid(value))
						{
							return int.TryParse(value, out fCodePage);
						}
					else
						{
							fCodePage = Encoding.Default.CodePage;
							return false;
						}
				default:
					return false;
			}
		}

		/// <summary>
		/// Returns 1 with the sheet names, or 0 with an empty list, or 0 with null when opening or
		/// reading fails. The connection string is built before the try, so an unsupported
		/// extension throws an exception to the caller instead of returning 0.
		/// </summary>
		public int DoGetNameOfAllSheets(string sourceFile, out IEnumerable<string> worksheetNames)
		{

			var connectionString = BuildConnectionString(sourceFile, defaultMaxScanLines);

			// here we open a connection
			var dbConnection = new OleDbConnection(connectionString);

			try
			{
				dbConnection.Open();

				// try to find the worksheet as is
				worksheetNames = GetSheetNames(dbConnection).ToList();
				// GetSheetNames is a lazy iterator over the schema table, so ToList above must run
				// while the connection is open; the result of ToList is never null, so only
				// emptiness matters here.
				return worksheetNames == null || (!worksheetNames.Any()) ? 0 : 1;

			}
			catch
			{
				worksheetNames = null;
				return 0;
			}
			finally
			{
				if (dbConnection.State == ConnectionState.Open) dbConnection.Close();
			}
		}
		/// <summary>
		/// Converts the first valid sheet into a file named after the source.
		/// </summary>
		public int DoSimpleConvert(string sourceFile)
		{
			return DoConvert(sourceFile, "", "");
		}
		/// <summary>
		/// Return codes: 1 success, -1 missing source, -2 no sheet found, -3 OLE DB or read/write
		/// failure, -5 unsupported extension, -6 empty sheet, -7 target not creatable, -4 anything
		/// else. A named sheet that does not exist fails inside Fill and so gives -3, not -2.
		/// </summary>
		public int DoConvert(string sourceFile, string worksheetName, string targetFile)
		{
			// The default target keeps only the file name, so "C:\data\book.xlsx" becomes
			// "book.csv" relative to the current directory. This is derived before the source
			// existence check.
			if (targetFile.Length == 0) targetFile = Path.GetFileNameWithoutExtension(sourceFile) + ".csv";
			if (!File.Exists(sourceFile)) return -1;

			try
			{
				convertExcelToCSV(sourceFile, worksheetName, targetFile, fDelimiter, fMaxScanLines,fCodePage); return 1;
			}
			catch (Exception ex)
			{
				if (ex is SheetNotFoundException) return -2;
				if (ex is SheetEmptyException) return -6;
				if (ex is OLEDBException) return -3;
				if (ex is UnsupportedException) return -5;
				if(ex is FileCreationException) return -7;
				return -4;
			}
		}
		#endregion

		/// <summary>
		/// Opens the workbook, resolves the sheet, reads it whole into a DataTable, then writes it
		/// row by row. Codepage 0 selects the system default encoding. The finally block closes the
		/// connection, writer and stream on every exit after the sheet name is resolved.
		/// </summary>
		private void convertExcelToCSV(string sourceFile, string worksheetName, string targetFile, string delimiter, int maxScanLines, int Codepage = 0)
		{
			// create a connection to the file
			var connectionString = BuildConnectionString(sourceFile, maxScanLines);

			var dbConnection = new OleDbConnection(connectionString);

			try
			{
				dbConnection.Open();
			}
			catch (Exception ex)
			{
				// Any failure to open, such as a missing provider or a locked file, becomes
				// OLEDBException, which DoConvert maps to -3.
				throw new OLEDBException("OLEDB issue !!!", ex);
			}

			// get the first worksheet in the xls if the user didn't specify an exact sheet
			if (worksheetName == null || worksheetName.Length == 0)
			{
				try
				{
					// Takes the first name in schema order that passes IsSheetValid;
					// FirstOrDefault stops the lazy enumeration there.
					worksheetName = GetSheetNames(dbConnection).FirstOrDefault();
					if(worksheetName == null || worksheetName.Length == 0) throw new SheetNotFoundException("No sheets found", null);
				}
				catch
				{
					// This block lies outside the try/finally below, so the connection must be
					// closed here before rethrowing.
					dbConnection.Close();
					throw;
				}
			}


			// Declared before the try so that the finally block can close whatever was opened.
			FileStream filestream = null;
			StreamWriter streamwriter = null;
			OleDbCommand cmd = null;
			OleDbDataAdapter oleda = null;
			Encoding encoding = null;
			try
			{
				// Read the content of the worksheet
				cmd = new OleDbCommand("SELECT * FROM [" + worksheetName.Replace("]", string.Empty) + "]", dbConnection);
				cmd.CommandType = CommandType.Text;
				// With HDR=No the first spreadsheet row is read as data, so provider-generated
				// column names are never written. The "]" characters were stripped from the sheet
				// name above so that it cannot end the bracketed table name early.
				oleda = new OleDbDataAdapter(cmd);
				var data = new DataTable();
				oleda.Fill(data);

				// Create encoding type
				try
				{
					// An unknown code page falls back to GetEncoding(0), the system default.
					encoding = Encoding.GetEncoding(Codepage);
				}
				catch
				{
					encoding = Encoding.GetEncoding(0);
				}

				// An all-blank sheet throws before any output file exists, because the file is
				// created only inside the row loop below.
				if (data.IsEmpty()) throw new SheetEmptyException("Sheet is empty", null);

				for (int i = 0; i < data.Rows.Count; i++)
				{
					// The file is created on the first row, after any missing directories are
					// made. OpenOrCreate followed by SetLength(0) empties an existing file rather
					// than appending to it.
					if (i == 0)
					{
						// Create file if first line
						try
						{
							string targetDirectory = Path.GetDirectoryName(targetFile);
							if (!string.IsNullOrEmpty(targetDirectory) && !Directory.Exists(targetDirectory)) Directory.CreateDirectory(targetDirectory);
							filestream = new FileStream(targetFile, FileMode.OpenOrCreate);
							filestream.SetLength(0);
							streamwriter = new StreamWriter(filestream, encoding);
						}
						catch
						{
							// The underlying exception is dropped; DoConvert reports this case as
							// -7.
							throw new FileCreationException("File cannot be created", null);
						}
					}

					StringBuilder local = new StringBuilder();

					string cellValue = string.Empty;
					for (int j = 0; j < data.Columns.Count; j++)
					{
						// The delimiter goes before every cell except the first, so a row of three
						// cells has two delimiters.
						if (j > 0) local.Append(delimiter);
						// DBNull cells convert to an empty string.
						cellValue = data.Rows[i][j].ToString();
						if (fNewlineNormalize) cellValue = MakeNewlinesCompliant(cellValue);
						// Order matters: newlines are normalised first so later steps see
						// fNewline, and the Excel step runs before the CSV step. With RS_ExcelCSV,
						// quote ' and a leading-zero cell 007, the Excel step gives ='007'.
						// IsExcelFormatted then matches, and the CSV step doubles the quotes and
						// wraps the result, giving '=''007'''.
						if (fRuleSet == RS_Excel || fRuleSet == RS_ExcelCSV) cellValue = MakeExcelCompliant(cellValue);
						if (fRuleSet == RS_CSV || fRuleSet == RS_ExcelCSV) cellValue = MakeCSVCompliant(cellValue);
						if (fRuleSet == RS_DSV) cellValue = MakeDSVCompliant(cellValue);
						local.Append(cellValue);
					}

					// Every row but the last ends with fNewline; the last row gets it only when
					// fNewlineAtEOF is set. Three rows therefore give two or three newlines.
					streamwriter.Write(local.ToString() + (i == (data.Rows.Count - 1)?(fNewlineAtEOF?fNewline:""):fNewline));
				}
			}
			catch (SheetEmptyException)
			{
				// The module's own failure types pass through unchanged; the final catch below
				// turns every other error, including write errors, into OLEDBException.
				throw;
			}
			catch (FileCreationException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new OLEDBException("OLEDB issue !!!", ex);
			}
			finally
			{
				if (dbConnection.State == ConnectionState.Open) dbConnection.Close();
				if (streamwriter != null) streamwriter.Close();
				if (filestream != null) filestream.Close();
			}
		}

		/// <summary>
		/// In Optional mode only the first character is tested: a leading '0' or a leading space,
		/// each behind its own flag. Always wraps every cell, empty ones included, so an empty cell
		/// with quote ' becomes =''.
		/// </summary>
		private string MakeExcelCompliant(string value)
		{
			StringBuilder local = new StringBuilder(value);
			bool result = false;
			if (fExcelCompliance == Optional)
			{
				if (value != string.Empty)
				{
					if (value[0] == '0' && fExcelCompliance_LeadingZeroes)
					{
						result = true;
					}
					else if (value[0] == ' ' && fExcelCompliance_LeadingSpaces)
					{
						result = true;
					}
				}
			}
			else if (fExcelCompliance == Always)
			{
				result = true;
			}

			if (result)
			{
				local.Insert(0, fQuote);
				local.Append(fQuote);
				// The "=" goes in after the quotes, which gives =<quote>value<quote>, the shape
				// that IsExcelFormatted recognises.
				local.Insert(0, "=");
			}

			return local.ToString();
		}

		/// <summary>
		/// Checks that the string starts with "=" followed by fQuote and ends with fQuote; for
		/// example ='12' matches when the quote is '. It is reached only with non-empty cells.
		/// </summary>
		private bool IsExcelFormatted(string value)
		{
			if(value.Substring(value.Length - fQuote.Length) == fQuote && value[0] == '=' && value.Substring(1,fQuote.Length) == fQuote)
			{
				return true;
			}
			return false;
		}

		private string MakeNewlinesCompliant(string value)
		{
			if (value == string.Empty)
			{ 
				return value; // return string empty if empty
			}
			StringBuilder local = new StringBuilder(value);

			// First replace all seperated Carriage Newlines with single Unicode (For linux)
			//http://stackoverflow.com/a/1156177/2593636 : It should match \n, \r\n, \r and all of their combinations.
			local.Replace("\r\n", "\n"); // if string is like 'a\r\nb' then replace(\r\n, \n)
			// "\r\n" must be collapsed before lone "\r" is replaced, otherwise it would count as
			// two line breaks. For example, "a\r\nb\rc" becomes "a\nb\nc", and then, with the
			// default fNewline, "a\r\nb\r\nc".
			local.Replace("\r", "\n"); // if string is like 'a\rb' then replace(\r, \n)
			local.Replace("\n", fNewline);
			return local.ToString();
		}
		
		/// <summary>
		/// In Optional mode the tests run as one else-if chain, and the first condition that holds
		/// decides. A cell shaped as =q…q is judged by fCSVCompliance_ExcelFormatted alone, and its
		/// delimiter or quote content is not examined. The other tests fall through to the next
		/// test when their flag is off.
		/// </summary>
		private string MakeCSVCompliant(string value)
		{        
			StringBuilder local = new StringBuilder(value);

			bool result = false;
			if (fCSVCompliance == Optional)
			{
				if (value == string.Empty)
				{
					if(fCSVCompliance_Empty) result = true;
				}
				else if (this.IsExcelFormatted(value))
				{
					if(fCSVCompliance_ExcelFormatted) result = true;
				}
				else if (value.Contains(fDelimiter) && fCSVCompliance_Delimiter)
				{
					result = true;
				}
				else if (value.Contains(fQuote) && fCSVCompliance_Quote)
				{
					result = true;
				}
				else if ((value.Contains('\r') || value.Contains('\n')) && fCSVCompliance_Newline)
				{
					result = true;
				}
				else if (((value[0] == ' ') || (value[value.Length - 1] == ' ')) && fCSVCompliance_LTSpaces)
				{
					result = true;
				}

			}
			else if (fCSVCompliance == Always)
			{
				result = true;
			}

			if (result)
			{
				// Embedded quotes are doubled before wrapping; with quote ' the cell it's becomes
				// 'it''s'.
				string doublequote = fQuote + fQuote;
				local.Replace(fQuote, doublequote);
				local.Insert(0, fQuote);
				local.Append(fQuote);
			}
			return local.ToString();
		}
		
		/// <summary>
		/// DSV adds no enclosing quotes; special characters are escaped in place instead. The
		/// escape character is doubled first so that escapes added later are not doubled again.
		/// With the defaults and ";" as delimiter, a\b;c becomes a\\b\;c. Each test looks at the
		/// original value, but each replacement works on the accumulating builder.
		/// </summary>
		private string MakeDSVCompliant(string value)
		{
			if (fDSVCompliance == Never) return value;
			StringBuilder local = new StringBuilder(value);

			if (value.Contains(fEscape)) 
				if (fDSVCompliance_Escape == Escape)
				{
					string doubleescape = fEscape + fEscape;
					local.Replace(fEscape, doubleescape);
				}
			if (value.Contains(fDelimiter))
				if (fDSVCompliance_Delimiter == Escape) local.Replace(fDelimiter, fEscape + fDelimiter);
			// The else pairs with the inner if. CEscape writes a literal backslash whatever
			// fEscape is, so a real line break becomes the two characters \n.
			if (value.Contains('\r') || value.Contains('\n'))
				if (fDSVCompliance_Newline == Escape)
				{
					string nf = fEscape + "\n";
					string cf = fEscape + "\r";
					local.Replace("\n", nf);
					local.Replace("\r", cf);
				}
				else if (fDSVCompliance_Newline == CEscape)
				{
					local.Replace("\n", "\\n");
					local.Replace("\r", "\\r");
				}
			if (value.Contains('\t') && fDSVCompliance_Tab == CEscape) local.Replace("\t", "\\t");
			return local.ToString();
		}



		/// <summary>
		/// Builds the oledb connection string for excel files
		/// </summary>
		/// <param name="sourceFile">Path of the excel file</param>
		/// <param name="maxScanLines">Amount of rows to scan for determining column types, 0 for default</param>
		/// <returns></returns>
		private static string BuildConnectionString(string sourceFile, int maxScanLines)
		{
			// http://www.codeproject.com/Articles/415732/Reading-and-Writing-Excel-Files-XLS-and-XLSX-Using

			// Double our ' characters
			//http://stackoverflow.com/a/885834
			sourceFile = sourceFile.Replace("'", "''");
			//format the connection string (http://www.connectionstrings.com/excel/)
			string connectionString;
			// Apostrophes in the path were doubled above so that the single-quoted Data Source
			// stays intact; for example O'Brien.xls becomes 'O''Brien.xls'. The extension match
			// ignores case, selects the Jet provider for .xls and the ACE provider for .xlsx, and
			// throws UnsupportedException (code -5) for any other extension.
			switch (Path.GetExtension(sourceFile).ToLower())
			{
				case ".xls":
					connectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source='" + sourceFile + "';Extended Properties=\"Excel 8.0;HDR=No;"; // Old Format
					break;
				case ".xlsx":
					connectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source='" + sourceFile + "';Extended Properties=\"Excel 12.0;HDR=No;"; // Office 2010+ Format
					break;
				default:
					throw new UnsupportedException("Unsupported file extension", null);
			}
			// Ends the Extended Properties quote opened above. IMEX=1 reads mixed columns as text;
			// a positive scan count adds MAXSCANROWS.
			connectionString += maxScanLines > 0 ? "IMEX=1;MAXSCANROWS=" + maxScanLines + "\"" : "IMEX=1\"";

			// With maxScanLines 8 the string ends in HDR=No;IMEX=1;MAXSCANROWS=8 followed by a
			// closing double quote.
			return connectionString;
		}

		// http://stackoverflow.com/a/13856259
		// http://stackoverflow.com/a/4269051
		private IEnumerable<string> GetSheetNames(OleDbConnection conn)
		{
			// The body runs only when the result is enumerated, so the connection must still be
			// open at that point. Collapsed '' pairs leave surrounding quotes in place;
			// IsSheetValid strips them only for its own check.
			DataTable dt = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
			string SheetName = string.Empty;

			foreach (DataRow row in dt.Rows)
			{
				// Double single quotes
				SheetName = row["TABLE_NAME"].ToString().Replace("''","'");
				// Only entries ending in "$" pass, which drops other schema table rows.
				if (IsSheetValid(SheetName)) yield return SheetName;
			}
		}
		
		/// <summary>
		/// 'My Sheet$' becomes My Sheet$ and passes, while Print_Area does not end in "$" and
		/// fails.
		/// </summary>
		private bool IsSheetValid(string Sheetname)
		{
			// http://tools.ietf.org/html/rfc4180#page-2
			StringBuilder localsheet = new StringBuilder(Sheetname);
			localsheet.Replace("''", "'");
			if (localsheet[0] == '\'' && localsheet[localsheet.Length - 1] == '\'') 
			{
				localsheet.Remove(0, 1);
				localsheet.Remove(localsheet.Length - 1, 1);
			}
			if (localsheet[localsheet.Length - 1] == '$') return true;
			return false;
		}

		/// <summary>
		/// Gives the lowercase name without quotes or the trailing "$"; 'Q1 Data$' becomes q1 data.
		/// Because the patterns are lowercased as well, matching ignores case.
		/// </summary>
		public string GetPrettySheetName(string Sheetname)
		{
			// http://tools.ietf.org/html/rfc4180#page-2

			StringBuilder localsheet = new StringBuilder(Sheetname);
			localsheet.Replace("''", "'");
			if (localsheet[0] == '\'' && localsheet[localsheet.Length - 1] == '\'')
			{
				localsheet.Remove(0, 1);
				localsheet.Remove(localsheet.Length - 1, 1);
			}
			if (localsheet[localsheet.Length - 1] == '$') localsheet.Remove(localsheet.Length - 1, 1);
			return localsheet.ToString().ToLower();
		}

		/// <summary>
		/// Returns "" when the sheets cannot be read; an unsupported extension still throws from
		/// DoGetNameOfAllSheets.
		/// </summary>
		public string DoGetNameOfFirstSheet(string sourceFile)
		{
			IEnumerable<string> Result;
			int ReturnValue = DoGetNameOfAllSheets(sourceFile, out Result);
			if (ReturnValue == 1)
				return Result.First();
			else
				return "";
		}

		/// <summary>
		/// Raw names, including any "$", joined with "/".
		/// </summary>
		public string DoGetNameOfAllSheetsAsString(string sourceFile)
		{
			IEnumerable<string> Result;
			int ReturnValue = DoGetNameOfAllSheets(sourceFile, out Result);
			if (ReturnValue == 1)
				return string.Join("/", Result);
			else
				return "";
		}

		// Convert pattern to regex, note: * = .*, ? = . and other chars need to be escaped and added as hex (\u....)
		// Do not forget to add ^ to start and $ to end
		private string PatternToRegex(string pattern)
		{
			return "^" + string.Join(string.Empty, pattern.ToCharArray().Select(chr =>
			{
				switch (chr)
				{
					case '?': return ".";
					case '*': return ".*";
					default: return string.Format("\\u{0:X4}", (int)chr);
				}
			})) + "$";
		}

		/// <summary>
		/// Patterns are "/"-separated wildcards, and a name is kept if it matches any inclusion
		/// pattern and no exclusion pattern. Returns the kept raw names joined by "/", "" if none
		/// match, or "FailedToOpen" when reading fails.
		/// </summary>
		public string DoGetNameOfMatchingSheetsAsString(string sourceFile, string inclusionPatterns, string exclusionPatterns)
		{
			IEnumerable<string> allSheets;
			int ReturnValue;

			inclusionPatterns = inclusionPatterns.ToLower();
			exclusionPatterns = exclusionPatterns.ToLower();

			// Get all sheets
			ReturnValue = DoGetNameOfAllSheets(sourceFile, out allSheets);
			if (ReturnValue == 1)
			{
				// Convert patterns to regex
				var inclusionRegexs = inclusionPatterns.Split('/').Select(pattern => PatternToRegex(pattern));
				// An empty exclusion string splits into one empty pattern, ^$, which matches only
				// an empty pretty name, so it excludes nothing in practice. Inclusion "sheet*"
				// with exclusion "*old" keeps Sheet1$ and drops SheetOld$.
				var exclusionRegexs = exclusionPatterns.Split('/').Select(pattern => PatternToRegex(pattern));

				// Filter all sheetnames
				var result = allSheets.
					Where(rawName => inclusionRegexs.Any(inclRegex => Regex.IsMatch(GetPrettySheetName(rawName), inclRegex))).
					Where(rawName => !exclusionRegexs.Any(exclRegex => Regex.IsMatch(GetPrettySheetName(rawName), exclRegex)));
				return string.Join("/", result);
			}
			else
			{
				return "FailedToOpen";
			}
		}

		/// <summary>
		/// Posts the caller's counters as urlencoded form fields, but only when the connected-state
		/// check succeeds; every exception is caught and ignored. The RS_* parameters hide the
		/// class constants of the same names inside this method.
		/// </summary>
		public void SendStats(string ApplicationVersion, string TotalAmountFiles, string TotalAmountXLS, string TotalAmountXLSX, string TotalAmountSheets, string SucceededAmountFiles, string FailedAmountFiles, string SkippedAmountFiles,
			string HelpCount, string UpdateCheckCount, string Fail1, string Fail2, string Fail3, string Fail4, string Fail5, string Fail6, string Fail7, string Fail8, string FailElse, string Additional, string RS_No, string RS_CSV, string RS_XLS, string RS_XLSCSV, string RS_DSV)
		{
			// http://stackoverflow.com/a/1062935
			try
			{
				if (IsInternetConnected)
				{
					DateTime EndTime = DateTime.Now;

					// Form data
					Dictionary<string, string> parameters = new Dictionary<string, string>();
					parameters.Add("formkey", "YOUR_FORM_KEY");					//XLS2CSV Converter statistics Form
					// The elapsed time is truncated by the cast: 90.7 seconds is sent as 90.
					parameters.Add("entry.0.single", ((int)(EndTime - this.StartTime).TotalSeconds).ToString());
					parameters.Add("entry.1.single", Environment.OSVersion.VersionString);
					parameters.Add("entry.2.single", Environment.Is64BitOperatingSystem ? "x64" : "x86");
					parameters.Add("entry.3.single", RegionInfo.CurrentRegion.EnglishName);
					parameters.Add("entry.4.single", Thread.CurrentThread.CurrentCulture.EnglishName);
					parameters.Add("entry.5.single", GetInstallDate());
					parameters.Add("entry.6.single", ApplicationVersion + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")");
					parameters.Add("entry.7.single", TotalAmountFiles);
					parameters.Add("entry.8.single", TotalAmountXLS);
					parameters.Add("entry.9.single", TotalAmountXLSX);
					parameters.Add("entry.10.single", TotalAmountSheets);
					parameters.Add("entry.11.single", SucceededAmountFiles);
					parameters.Add("entry.12.single", FailedAmountFiles);
					parameters.Add("entry.13.single", SkippedAmountFiles);

					// Fail reasons
					parameters.Add("entry.14.single", Fail1);
					parameters.Add("entry.15.single", Fail2);
					parameters.Add("entry.16.single", Fail3);
					parameters.Add("entry.17.single", Fail4);
					parameters.Add("entry.18.single", Fail5);
					parameters.Add("entry.19.single", Fail6);
					parameters.Add("entry.20.single", Fail7);
					parameters.Add("entry.21.single", Fail8);
					parameters.Add("entry.22.single", FailElse);

					// Help & Update pressed
					parameters.Add("entry.23.single", HelpCount);
					parameters.Add("entry.24.single", UpdateCheckCount);

					// Addition info
					parameters.Add("entry.25.single", Additional);

					// Rule sets used
					parameters.Add("entry.26.single", RS_No);
					parameters.Add("entry.27.single", RS_CSV);
					parameters.Add("entry.28.single", RS_XLS);
					parameters.Add("entry.29.single", RS_XLSCSV);
					parameters.Add("entry.30.single", RS_DSV);

					// URL Encode form data
					IEnumerable<string> parts = from parameter in parameters select parameter.Key + "=" + HttpUtility.UrlEncode(parameter.Value);
					string postData = string.Join("&", parts);

					// Create request
					WebRequest request = WebRequest.Create("http://spreadsheets.google.com/formResponse");
					request.Method = "POST";
					request.ContentType = "application/x-www-form-urlencoded";

					// Add post data to request
					byte[] byteArray = Encoding.ASCII.GetBytes(postData);
					request.ContentLength = byteArray.Length;
					Stream dataStream = request.GetRequestStream();
					try {
						dataStream.Write(byteArray, 0, byteArray.Length);
						dataStream.Close();
					}
					finally {
						if (dataStream != null)
							dataStream.Dispose();
					}
				}
			}catch (Exception)
			{

			}
		}

		// Source: http://stackoverflow.com/a/969057
		private string GetInstallDate()
		{
			// Registry.GetValue returns null when the key is absent and the "N/A" default when
			// only the value is absent, so both cases yield "N/A".
			object possibleDate = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\DalroVo\XLS2CSV Converter", "InstallDTS", "N/A");
			if (possibleDate == null) { return "N/A"; }
			else { return possibleDate.ToString(); }
		}


		// COM iface functions
		public string GetInvalidPathChars()
		{
			// These are the characters invalid in file names, which is a wider set than the path
			// set.
			return new string(Path.GetInvalidFileNameChars());
		}
		public string GetSystemDelimiter()
		{
			return CultureInfo.CurrentCulture.TextInfo.ListSeparator;
		}
		public int GetSystemCodePage()
		{
			return Encoding.Default.CodePage;
		}
		/// <summary>
		/// Validity means GetEncoding accepted the number; "0" passes because it selects the
		/// default encoding, and non-numeric text fails in int.Parse.
		/// </summary>
		public bool IsSystemCodePageValid(string CodePage)
		{
			try
			{
				Encoding.GetEncoding(int.Parse(CodePage));
				return true;
			}
			catch
			{
				return false;
			}
		}
		public string GetCodePageList()
		{
			var encodings = Encoding.GetEncodings();
			// Entries are "|"-separated, each holding a code page number, a tab with spaces around
			// it, and the display name.
			return string.Join("|", encodings.Select(cp => string.Format("{0} \t {1}", cp.CodePage, cp.DisplayName)));
		}

		/// <summary>
		/// Returns seven nulls when offline, when loading fails, when Type is neither "Final" nor
		/// "Beta", or when no newer build exists. Otherwise the array is filled with the node's
		/// attributes, with "" for any missing one.
		/// </summary>
		public string[] GetUpdateVersion(string UpdatePage, int CurrentBuild, string Type = "Final")
		{
			XmlDocument xmlDoc = new XmlDocument();

			int remoteBuildVersion = 0; 
			XmlNode xmlNode = null;
			string[] result = new string[7];

			if( !IsInternetConnected)
			{
				return result;
			}

			try
			{
				XmlReaderSettings settings = new XmlReaderSettings();
				// DTDs are skipped when the downloaded XML is parsed.
				settings.DtdProcessing = DtdProcessing.Ignore;
				using (XmlReader reader = XmlReader.Create(UpdatePage, settings))
				{
					xmlDoc.Load(reader);
				}
			}
			catch
			{
				return result;
			}

			if (Type == "Final")
			{
				xmlNode = xmlDoc.SelectSingleNode("GX_ONLINE/VERSIONS/FINALVERSION");
			}
			else if(Type == "Beta")
			{
				xmlNode = xmlDoc.SelectSingleNode("GX_ONLINE/VERSIONS/BETAVERSION");
			}

			if (xmlNode != null)
			{
				// A missing or non-numeric Number leaves 0, which is treated as no update.
				int.TryParse(xmlNode.Attributes.GetValueOrDefault("Number", string.Empty), out remoteBuildVersion);
				if (remoteBuildVersion != 0)
				{
					// Only a strictly newer build fills the result: current 120 and remote 121
					// fill it, while equal numbers leave it empty.
					if (CurrentBuild < remoteBuildVersion)
					{
						result[0] = xmlNode.Attributes.GetValueOrDefault("Name", string.Empty);
						result[1] = xmlNode.Attributes.GetValueOrDefault("Downloadlink", string.Empty);
						result[2] = xmlNode.Attributes.GetValueOrDefault("Stage", string.Empty);
						result[3] = xmlNode.Attributes.GetValueOrDefault("Downloadinfo", string.Empty);
						result[4] = xmlNode.Attributes.GetValueOrDefault("Releasedate", string.Empty);
						result[5] = xmlNode.Attributes.GetValueOrDefault("Info", string.Empty);
						result[6] = xmlNode.Attributes.GetValueOrDefault("Releasenotes", string.Empty);
					}
				}
			}

			return result;
		}
	}


}
