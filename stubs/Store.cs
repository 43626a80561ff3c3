// A stand-in for the host program's API (see README.md): the session, its definitions, the plug-in
// interfaces and errors. It is not the host's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SMath.Math.Symbolic;

namespace SMath.Manager
{
	public enum OptimizationType
	{
		Default,
		NumericCalculation,
		SymbolicCalculation
	}

	public class Language
	{
		public string Abbr { get; } = "ENG";

		/// <summary>The host's descriptions of its functions; the stand-in has none to give.</summary>
		public string[] StringsFunctionsDescription { get; } = Enumerable.Repeat(string.Empty, 130).ToArray();
	}

	public class BuiltInVariable
	{
		public string Name { get; set; }
	}

	public class SessionProfile
	{
		public Language CurrentLanguage { get; } = new Language();

		/// <summary>The number of intervals of the integration rule.</summary>
		public int IntegralAccuracy { get; set; } = 100;

		/// <summary>The default range that solve scans.</summary>
		public double SolveFromPoint { get; set; } = -10;

		public double SolveToPoint { get; set; } = 10;

		public int DecimalPlaces { get; set; } = 4;

		public int ExponentialThreshold { get; set; } = 5;

		public MidpointRounding RoundingMode { get; set; } = MidpointRounding.AwayFromZero;

		/// <summary>The first one holds the text of the error that try caught.</summary>
		public BuiltInVariable[] BuiltInSpecialVariables { get; } = { new BuiltInVariable { Name = "error" } };
	}

	public class GlobalProfile
	{
		public static GlobalProfile Info { get; } = new GlobalProfile();

		public static char DecimalSymbolStandard => '.';

		public Version Version { get; } = new Version(1, 0, 0, 0);
	}

	public class ActionContext
	{
	}

	/// <summary>
	/// The session's definitions, a list in which a name reads its latest definition; a definition
	/// whose value is null leaves the name a symbol. It also holds the registered plug-ins.
	/// </summary>
	public class Store : ActionContext
	{
		private readonly List<KeyValuePair<string, Entry>> definitions = new List<KeyValuePair<string, Entry>>();

		private readonly List<KeyValuePair<IPluginLowLevelEvaluationFast, TermInfo[]>> plugins = new List<KeyValuePair<IPluginLowLevelEvaluationFast, TermInfo[]>>();

		public Store(SessionProfile sessionProfile)
		{
			SessionProfile = sessionProfile;
		}

		public SessionProfile SessionProfile { get; }

		public OptimizationType Optimization { get; set; }

		public bool SkipClearOnError { get; set; }

		public bool IsUnderVectorization { get; set; }

		public bool IsDefProcessing { get; set; }

		/// <summary>Fractions are not shown as such: the stand-in has decimals only.</summary>
		public bool FractionsTypeNumeric { get; set; }

		public Version GeneratorVersion { get; } = GlobalProfile.Info.Version;

		/// <summary>Set while the host evaluates its own built-ins only (SimplifyEx).</summary>
		internal bool HostOnly { get; set; }

		/// <summary>Set while a calculation lets 0^0 be 1.</summary>
		internal bool IgnoreZeroPowerZero { get; set; }

		public int Count => definitions.Count;

		public int AddDefinition(string name, Entry value)
		{
			definitions.Add(new KeyValuePair<string, Entry>(name, value));
			return definitions.Count - 1;
		}

		public int AppendDefinition(string name, Term[] args, Entry value) => AddDefinition(name, value);

		public void UpdateAt(int index, Entry value) => definitions[index] = new KeyValuePair<string, Entry>(definitions[index].Key, value);

		public void RemoveAt(int index) => definitions.RemoveAt(index);

		public void RemoveRange(int index, int count) => definitions.RemoveRange(index, count);

		/// <summary>The name stays a symbol from now on, even if it was defined before.</summary>
		public void AddTerminator(Term term) => AddDefinition(term.Text, null);

		public void Clear(Entry name) => definitions.RemoveAll(definition => definition.Key == name.Text);

		/// <summary>The latest definition of the name, null for a symbol.</summary>
		internal bool TryGetValue(string name, out Entry value)
		{
			int index = definitions.FindLastIndex(definition => definition.Key == name);
			value = index < 0 ? null : definitions[index].Value;
			return value != null;
		}

		/// <summary>Whether every name in the item (its arguments too, with checkArguments) has a value.</summary>
		public bool IsDefined(MItem item, bool checkArguments)
		{
			if (item.Type == TermType.Operand)
			{
				return SMath.Math.MathMethods.IsTextOrNumber(item.ToEntry()) || item.Text.StartsWith("'") || item.Text == "∞" || TryGetValue(item.Text, out _);
			}
			return !checkArguments || item.Items.All(argument => IsDefined(argument, true));
		}

		/// <summary>Registers a plug-in, which is asked only for the terms its GetTermsHandled declares.</summary>
		public void AddPlugin(IPlugin plugin)
		{
			if (plugin is IPluginLowLevelEvaluationFast evaluation && plugin is IPluginHandleEvaluation handled)
			{
				plugins.Add(new KeyValuePair<IPluginLowLevelEvaluationFast, TermInfo[]>(evaluation, handled.GetTermsHandled(SessionProfile)));
			}
		}

		internal IEnumerable<IPluginLowLevelEvaluationFast> PluginsFor(Entry value) =>
			HostOnly ? Enumerable.Empty<IPluginLowLevelEvaluationFast>() : plugins.Where(plugin => plugin.Value.Any(term => term.Text == value.Text && term.Type == value.Type)).Select(plugin => plugin.Key);
	}

	public interface IPlugin : IDisposable
	{
		void Initialize();
	}

	public interface IPluginHandleEvaluation
	{
		TermInfo[] GetTermsHandled(SessionProfile sessionProfile);
	}

	public interface IPluginLowLevelEvaluationFast
	{
		bool TryEvaluateExpression(Entry value, Store context, out Entry result);
	}

	public enum FunctionSections
	{
		Null,
		MathCommon,
		SpecialFunctions,
		Text
	}

	public enum ArgumentSections
	{
		Expression,
		Vector,
		Matrix,
		Real,
		Text,
		VarableList,
		VeryvarableList
	}

	/// <summary>An argument of a handled term; the stand-in shows no argument help, so it keeps nothing.</summary>
	public class ArgumentInfo
	{
		public ArgumentInfo(ArgumentSections section, bool isMandatory = false)
		{
		}
	}

	/// <summary>
	/// A term that a plug-in handles. The stand-in dispatches by Text and Type only: it shows no
	/// descriptions, sections, default arguments or argument help, so it keeps none of them.
	/// </summary>
	public class TermInfo
	{
		public TermInfo(string text, TermType type, string description, FunctionSections section, bool visible, ArgumentInfo[] arguments)
		{
			Text = text;
			Type = type;
		}

		public TermInfo(string text, TermType type, string description, FunctionSections section, bool visible, bool vectorizable, ArgumentInfo[] arguments)
			: this(text, type, description, section, visible, arguments)
		{
		}

		public TermInfo(string text, TermType type, string description, FunctionSections section, bool visible, Term[] defaultArgs, ArgumentInfo[] arguments)
			: this(text, type, description, section, visible, arguments)
		{
		}

		public string Text { get; }

		public TermType Type { get; }

		public bool IsUndefinedArgumentsSupported { get; set; }
	}

	public enum Errors
	{
		ComputingIsNotPossible,
		InvalidEquation,
		ExpectedEquation,
		IndependentVariableMissing,
		LimitsOfIntAreNotValid,
		ExpectedVariable,
		Expected0orPositiveNumber,
		ExpectedIntegerPositiveValue,
		NumberRequired,
		RowsColsMustBeSame,
		VariableRequired,
		VarableRequired,
		InputMustBeNumeric,
		WrongUnitsSystem,
		DivisionByZero,
		SyntaxError
	}

	public class GeneralException : Exception
	{
		public GeneralException(Errors error) : this(Describe(error))
		{
		}

		protected GeneralException(string message) : base(message)
		{
		}

		/// <summary>The enum name as a sentence: Expected0orPositiveNumber reads "Expected 0 or positive number."</summary>
		protected static string Describe(Errors error)
		{
			string words = Regex.Replace(error.ToString(), "(?<=[a-z])(?=[A-Z0-9])|(?<=[0-9])(?=[a-zA-Z])", " ");
			return words[0] + words.Substring(1).ToLowerInvariant() + ".";
		}

		public string GetErrorText(SessionProfile sessionProfile) => Message;
	}

	public class MathException : GeneralException
	{
		public MathException(Errors error, MItem item) : this(error, item.ToEntry())
		{
		}

		public MathException(Errors error, Entry entry) : base(Describe(error) + " (" + entry + ")")
		{
		}
	}

	public class NotDefinedException : GeneralException
	{
		public NotDefinedException(MItem item) : base(item.ToEntry() + " is not defined.")
		{
		}
	}

	public class EmptyPlaceholderException : GeneralException
	{
		public EmptyPlaceholderException(TermType type) : base("An empty placeholder (" + type + ") must be filled.")
		{
		}
	}

	public class InterruptCalculationException : Exception
	{
	}

	public static class WorkingThread
	{
		/// <summary>The host checks here whether the user aborted; the stand-in offers no abort.</summary>
		public static void Verify(bool checkAbort)
		{
		}
	}
}
