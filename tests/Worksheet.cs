using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SpecialFunctions.Tests
{
	/// <summary>Runs lines through the example worksheet, which registers the plug-ins as the host does.</summary>
	internal static class Worksheet
	{
		public static string[] Run(params string[] lines)
		{
			StringWriter output = new StringWriter();
			global::Worksheet.Program.Run(new StringReader(string.Join("\n", lines)), output);
			return output.ToString().TrimEnd('\r', '\n').Split('\n', lines.Length).Select(line => line.TrimEnd('\r')).ToArray();
		}

		public static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);
	}
}
