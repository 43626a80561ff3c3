using System;
using System.IO;
using SMath.Manager;
using SMath.Math;
using SpecialFunctions;

namespace Worksheet
{
	/// <summary>
	/// Does the host's part on the stand-in: registers the plug-ins, then reads expressions line by
	/// line and prints one line for each: the result, an empty line for a statement with no value,
	/// or the error.
	/// </summary>
	public static class Program
	{
		public static void Main()
		{
			Run(Console.In, Console.Out);
		}

		public static void Run(TextReader input, TextWriter output)
		{
			SessionProfile sessionProfile = new SessionProfile();
			Store store = new Store(sessionProfile);
			IPlugin[] plugins = { new SpecialFunctionsFast(), new ApproximationsFast() };
			foreach (IPlugin plugin in plugins)
			{
				plugin.Initialize();
				store.AddPlugin(plugin);
			}
			for (string line = input.ReadLine(); line != null; line = input.ReadLine())
			{
				try
				{
					output.WriteLine(line.Trim().Length == 0 ? string.Empty : Computation.Preprocessing(Entry.Parse(line), store)?.ToString() ?? string.Empty);
				}
				catch (Exception ex)
				{
					output.WriteLine("error: " + (ex is GeneralException generalException ? generalException.GetErrorText(sessionProfile) : ex.Message));
				}
			}
			foreach (IPlugin plugin in plugins)
			{
				plugin.Dispose();
			}
		}
	}
}
