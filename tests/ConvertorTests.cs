using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace XlsToCsv.Tests
{
	/// <summary>
	/// The workbook jobs, through Convertor as a script client calls it. data/Book.xls and
	/// data/Book.xlsx hold the same sheets: Data, My Sheet, It's, Empty and Σύνολο.
	/// </summary>
	public class ConvertorTests : IDisposable
	{
		private static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
		private static readonly string Xls = Path.Combine(Data, "Book.xls");
		private static readonly string Xlsx = Path.Combine(Data, "Book.xlsx");
		private readonly string fTemp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		public ConvertorTests()
		{
			Directory.CreateDirectory(fTemp);
		}

		public void Dispose()
		{
			Directory.Delete(fTemp, true);
		}

		/// <summary>
		/// Converts a sheet with delimiter "," and code page 65001 after the given name=value
		/// settings and returns the text written.
		/// </summary>
		private string Convert(string source, string sheet, params string[] settings)
		{
			IConvertor convertor = new Convertor();
			string target = Path.Combine(fTemp, "out.csv");
			Assert.True(convertor.SetValue("delimiter", ","));
			Assert.True(convertor.SetValue("codepage", "65001"));
			foreach (string setting in settings)
			{
				Assert.True(convertor.SetValue(setting.Split('=')[0], setting.Substring(setting.IndexOf('=') + 1)));
			}
			Assert.Equal(1, convertor.DoConvert(source, sheet, target));
			return File.ReadAllText(target, Encoding.UTF8);
		}

		[Theory]
		[InlineData("Book.xls")]
		[InlineData("Book.xlsx")]
		public void DoConvertWritesNamedSheet(string book)
		{
			Assert.Equal("'a,b','it''s',42\r\n'line1\r\nline2',007,''\r\n' pad ',tab\there,Grüße", Convert(Path.Combine(Data, book), "Data$"));
			Assert.Equal("x,y", Convert(Path.Combine(Data, book), "'My Sheet$'"));
			Assert.Equal("z", Convert(Path.Combine(Data, book), "'It''s$'"));
		}

		[Fact]
		public void DoSimpleConvertWritesFirstSheetToCurrentDirectory()
		{
			string current = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(fTemp);
			try
			{
				IConvertor convertor = new Convertor();
				convertor.SetValue("delimiter", ";");
				Assert.Equal(1, convertor.DoSimpleConvert(Xlsx));
				Assert.StartsWith("a,b;'it''s';42", File.ReadAllText(Path.Combine(fTemp, "Book.csv")));
			}
			finally
			{
				Directory.SetCurrentDirectory(current);
			}
		}

		[Fact]
		public void SheetListsNameSheetsInWorkbookOrder()
		{
			IConvertor convertor = new Convertor();
			Assert.Equal("Data$", convertor.DoGetNameOfFirstSheet(Xls));
			Assert.Equal("Data$/'My Sheet$'/'It's$'/Empty$/Σύνολο$", convertor.DoGetNameOfAllSheetsAsString(Xlsx));
			Assert.Equal("", convertor.DoGetNameOfAllSheetsAsString(Path.Combine(fTemp, "missing.xls")));
		}

		[Fact]
		public void MatchingSheetsFollowInclusionAndExclusionPatterns()
		{
			IConvertor convertor = new Convertor();
			Assert.Equal("Data$/'My Sheet$'/'It's$'", convertor.DoGetNameOfMatchingSheetsAsString(Xlsx, "*", "EMPTY/ΣΎΝΟΛΟ"));
			Assert.Equal("Σύνολο$", convertor.DoGetNameOfMatchingSheetsAsString(Xls, "σύν*", ""));
			Assert.Equal("'My Sheet$'/'It's$'", convertor.DoGetNameOfMatchingSheetsAsString(Xls, "my*/it?s", ""));
			string broken = Path.Combine(fTemp, "broken.xlsx");
			File.WriteAllText(broken, "not a workbook");
			Assert.Equal("FailedToOpen", convertor.DoGetNameOfMatchingSheetsAsString(broken, "*", ""));
		}

		[Theory]
		[InlineData("a,b,it's,42\r\nline1\r\nline2,007,\r\n pad ,tab\there,Grüße", "ruleset=0")]
		[InlineData("\"a,b\",it's,42\r\n\"line1\r\nline2\",007,\"\"\r\n pad ,tab\there,Grüße", "quote=\"", "csvcompliance_ltspaces=false")]
		[InlineData("'a,b','it''s','42'\r\n'line1\r\nline2','007',''\r\n' pad ','tab\there','Grüße'", "csvcompliance=1")]
		[InlineData("a,b,it's,42\r\nline1\r\nline2,='007',\r\n=' pad ',tab\there,Grüße", "ruleset=2", "excelcompliance=2", "excelcompliance_leadingzeroes=true", "excelcompliance_leadingspaces=true")]
		[InlineData("'a,b','it''s',42\r\n'line1\r\nline2','=''007''',''\r\n' pad ',tab\there,Grüße", "ruleset=3", "excelcompliance=2", "excelcompliance_leadingzeroes=true")]
		[InlineData("a\\,b,it's,42\r\nline1\\r\\nline2,007,\r\n pad ,tab\\there,Grüße", "ruleset=4")]
		[InlineData("a|,b,it's,42\r\nline1|\r|\nline2,007,\r\n pad ,tab\there,Grüße", "ruleset=4", "escape=|", "dsvcompliance_newline=1", "dsvcompliance_tab=0")]
		[InlineData("a,b,it's,42\r\nline1\r\nline2,007,\r\n pad ,tab\there,Grüße", "ruleset=4", "dsvcompliance=0")]
		[InlineData("a,b,it's,42|line1|line2,007,| pad ,tab\there,Grüße|", "ruleset=0", "newline=|", "newlineateof=true")]
		[InlineData("a,b,it's,42|line1\nline2,007,| pad ,tab\there,Grüße", "ruleset=0", "newline=|", "newlinenormalization=false")]
		public void RuleSetsApplyTheirSettings(string expected, params string[] settings)
		{
			Assert.Equal(expected, Convert(Xlsx, "Data$", settings));
		}

		[Fact]
		public void CodePageSetsBytesOfOutputFile()
		{
			IConvertor convertor = new Convertor();
			string target = Path.Combine(fTemp, "cp.csv");
			Assert.True(convertor.SetValue("codepage", "1252"));
			Assert.True(convertor.SetValue("delimiter", ","));
			Assert.Equal(1, convertor.DoConvert(Xls, "Data$", target));
			byte[] bytes = File.ReadAllBytes(target);
			Assert.Equal(new byte[] { 0x47, 0x72, 0xFC, 0xDF, 0x65 }, bytes.Skip(bytes.Length - 5));
		}

		[Fact]
		public void SystemSettingsReportThisMachine()
		{
			IConvertor convertor = new Convertor();
			Assert.Equal(Encoding.Default.CodePage, convertor.GetSystemCodePage());
			Assert.Equal(CultureInfo.CurrentCulture.TextInfo.ListSeparator, convertor.GetSystemDelimiter());
			Assert.Contains("1252 \t ", convertor.GetCodePageList());
		}

		[Fact]
		public void SetValueRefusesEmptyUnknownAndUnparsableValues()
		{
			IConvertor convertor = new Convertor();
			Assert.False(convertor.SetValue("delimiter", ""));
			Assert.False(convertor.SetValue("nosuchkey", "1"));
			Assert.False(convertor.SetValue("ruleset", "csv"));
			Assert.False(convertor.SetValue("newlineateof", "yes"));
			Assert.False(convertor.SetValue("codepage", "99999"));
			Assert.True(convertor.SetValue("RuleSet", "0"));
		}

		[Fact]
		public void DoConvertReturnsErrorCodes()
		{
			IConvertor convertor = new Convertor();
			string text = Path.Combine(fTemp, "book.txt");
			File.WriteAllText(text, "a");
			Assert.Equal(-1, convertor.DoConvert(Path.Combine(fTemp, "missing.xls"), "", Path.Combine(fTemp, "a.csv")));
			Assert.Equal(-3, convertor.DoConvert(Xls, "Nope$", Path.Combine(fTemp, "a.csv")));
			Assert.Equal(-5, convertor.DoConvert(text, "", Path.Combine(fTemp, "a.csv")));
			Assert.Equal(-6, convertor.DoConvert(Xlsx, "Empty$", Path.Combine(fTemp, "a.csv")));
			Assert.False(File.Exists(Path.Combine(fTemp, "a.csv")));
			Assert.Equal(-7, convertor.DoConvert(Xlsx, "Data$", fTemp));
		}
	}
}
