using System;
using XlsToCsv;

namespace Example
{
	/// <summary>
	/// Does what a script client does: Example.exe source [sheet [target]] [name=value ...]
	/// hands each name=value to SetValue, prints the sheets of source and the return code of
	/// DoConvert.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			IConvertor convertor = new Convertor();
			string[] files = { "", "", "" };
			int count = 0;
			foreach (string arg in args)
			{
				int split = arg.IndexOf('=');
				if (split > 0)
				{
					Console.WriteLine("SetValue({0}): {1}", arg, convertor.SetValue(arg.Substring(0, split), arg.Substring(split + 1)));
				}
				else if (count < files.Length)
				{
					files[count++] = arg;
				}
			}
			Console.WriteLine("Sheets: " + convertor.DoGetNameOfAllSheetsAsString(files[0]));
			int result = convertor.DoConvert(files[0], files[1], files[2]);
			Console.WriteLine("DoConvert: " + result);
			return result == 1 ? 0 : 1;
		}
	}
}
