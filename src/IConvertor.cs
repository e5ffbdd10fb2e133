/*
 * Declares the COM-exposed contract of a converter: its members take workbook paths and sheet
 * names, return counts, names or strings, and also cover system code page and delimiter queries,
 * update lookups and statistics reporting; implementations are not shown here.
 */
using System;
using System.Runtime.InteropServices;

namespace XlsToCsv
{
	/// <summary>
	/// IDispatch-only means COM clients bind members by name at runtime through late binding, not
	/// through a vtable.
	/// </summary>
	[ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IConvertor
	{
		int DoSimpleConvert(string sourceFile);
		int GetSystemCodePage();
		string GetSystemDelimiter();
		string GetPrettySheetName(string SheetName);
		bool IsSystemCodePageValid(string CodePage);
		int DoConvert(string sourceFile, string worksheetName, string targetFile);
		string DoGetNameOfFirstSheet(string sourceFile);
		string DoGetNameOfAllSheetsAsString(string sourceFile);
		string DoGetNameOfMatchingSheetsAsString(string sourceFile, string inclusionPatterns, string exclusionPatterns);
		/// <summary>
		/// Every statistic is passed as a string, not a number.
		/// </summary>
		void SendStats(string ApplicationVersion, string TotalAmountFiles, string TotalAmountXLS, string TotalAmountXLSX, string TotalAmountSheets, string SucceededAmountSheets, string FailedAmountSheets, string SkippedAmountSheets, string HelpCount, string UpdateCheckCount, string Fail1, string Fail2, string Fail3, string Fail4, string Fail5, string Fail6, string Fail7, string Fail8, string FailElse, string Additional, string RS_No, string RS_CSV, string RS_XLS, string RS_XLSCSV, string RS_DSV);
		string[] GetUpdateVersion(string UpdatePage, int CurrentBuild, string Type);
		string GetInvalidPathChars();
		bool SetValue(string item, string value);
		string GetCodePageList();
	}
}
