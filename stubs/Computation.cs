// A stand-in for the host program's API (see README.md): the evaluator, which asks the registered
// plug-ins first and then computes its own few built-ins. It is not the host's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SMath.Manager;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;

namespace SMath.Math
{
	public static class Computation
	{
		public class RuleException : Exception
		{
			public RuleException(string message) : base(message)
			{
			}
		}

		/// <summary>
		/// Evaluates the tree. A function or operator goes first to the plug-ins that declare it
		/// (unevaluated; a statement may answer null), then to the built-ins: numbers fold, and
		/// what holds an undefined name stays symbolic.
		/// </summary>
		public static Entry Preprocessing(Entry value, Store store)
		{
			if (value.Type == TermType.Operand)
			{
				if (value.Text == "break")
				{
					throw new RuleException("break");
				}
				return store.TryGetValue(value.Text, out Entry defined) ? defined : value;
			}
			foreach (IPluginLowLevelEvaluationFast plugin in store.PluginsFor(value).ToList())
			{
				if (plugin.TryEvaluateExpression(value, store, out Entry result))
				{
					return result;
				}
			}
			if (value.Text == ":=" && value.Type == TermType.Operator)
			{
				if (value.Items[0].Type != TermType.Operand || MathMethods.IsTextOrNumber(value.Items[0]))
				{
					throw new GeneralException(Errors.VariableRequired);
				}
				Entry assigned = Preprocessing(value.Items[1], store);
				store.AddDefinition(value.Items[0].Text, assigned);
				return assigned;
			}
			if (value.Text == Functions.El && value.Type == TermType.Function)
			{
				Elements.TryGetElementByIndex(value, store, out Entry element);
				return element;
			}
			Entry evaluated = new Entry(value.Text, value.Type, Array.ConvertAll(value.Items, item => Preprocessing(item, store)));
			// Under vectorization an operation on a matrix is left whole: vectorize distributes it.
			if (store.IsUnderVectorization && evaluated.Items.Any(item => IsMatrix(item, out _, out _)))
			{
				return evaluated;
			}
			if (value.Text == "transpose" && value.Type == TermType.Function && value.ArgsCount == 1 && IsMatrix(evaluated.Items[0], out int rows, out int cols))
			{
				Entry[] items = new Entry[rows * cols + 2];
				for (int i = 0; i < rows * cols; i++)
				{
					items[i] = evaluated.Items[0].Items[i % rows * cols + i / rows];
				}
				items[items.Length - 2] = new Entry(cols.ToString());
				items[items.Length - 1] = new Entry(rows.ToString());
				return new Entry(Functions.Mat, TermType.Function, items);
			}
			BaseEntry number = Number(evaluated, store.IgnoreZeroPowerZero);
			return number == null || number is TMatrix ? evaluated : Entry.Create(number.ToTerms());
		}

		public static Term[] Preprocessing(Term[] value, ref Store store) => Preprocessing(Entry.Create(value), store).ToTerms();

		public static Term[] SymbolicCalculation(Term[] value, ref Store store) => Preprocessing(value, ref store);

		public static MItem SymbolicCalculation(Entry value, Store store) => MItem.FromEntry(Preprocessing(value, store));

		/// <summary>The evaluated value as a number; NotDefinedException for what stays undefined.</summary>
		public static TNumber NumericCalculation(Entry value, Store store)
		{
			Entry result = Preprocessing(value, store);
			return Number(result, store.IgnoreZeroPowerZero) ?? throw new NotDefinedException(MItem.FromEntry(result));
		}

		internal static bool IsMatrix(Entry value, out int rows, out int cols)
		{
			rows = cols = 0;
			return value.Type == TermType.Function && value.Text == Functions.Mat && value.ArgsCount > 2 && int.TryParse(value.Items[value.ArgsCount - 2].Text, out rows) && int.TryParse(value.Items[value.ArgsCount - 1].Text, out cols) && rows * cols == value.ArgsCount - 2;
		}

		/// <summary>The number that an evaluated tree stands for, or null where it holds a symbol.</summary>
		internal static BaseEntry Number(Entry value, bool ignoreZeroPowerZero)
		{
			if (value.Type == TermType.Operand)
			{
				if (MathMethods.IsNumber(value.Text))
				{
					return new TDouble(double.Parse(value.Text, CultureInfo.InvariantCulture));
				}
				if (value.Text.StartsWith("'"))
				{
					return new TDouble(1) { Units = new SortedDictionary<string, double> { [value.Text] = 1 } };
				}
				return value.Text == "∞" ? new TInfinity(InfType.P_INF) : null;
			}
			BaseEntry[] args = Array.ConvertAll(value.Items, item => Number(item, ignoreZeroPowerZero));
			if (args.Contains(null))
			{
				return null;
			}
			if (IsMatrix(value, out int rows, out int cols))
			{
				TNumber[,] elements = new TNumber[rows, cols];
				for (int i = 0; i < rows * cols; i++)
				{
					elements[i / cols, i % cols] = args[i];
				}
				return new TMatrix(elements);
			}
			if (args.Any(arg => arg is TMatrix))
			{
				return null;
			}
			if (value.Type == TermType.Operator && args.Length == 2)
			{
				BaseEntry a = args[0], b = args[1];
				switch (value.Text)
				{
					case "+":
						return a.Com(b);
					case "-":
						return a.Sub(b);
					case "*":
						return a.Mul(b);
					case "/":
						return a.Div(b);
					case "^":
						if (a.ToDouble() == 0 && b.ToDouble() == 0 && !ignoreZeroPowerZero)
						{
							throw new GeneralException(Errors.ComputingIsNotPossible);
						}
						return a.Pow(b);
					case "<":
						return Truth(a < b);
					case ">":
						return Truth(a > b);
					case "≤":
						return Truth(!(a > b));
					case "≥":
						return Truth(!(a < b));
					case "≡":
						return Truth(a.ToDouble() == b.ToDouble());
					case "≠":
						return Truth(a.ToDouble() != b.ToDouble());
				}
			}
			if (args.Length == 1 && (value.Type == TermType.Operator ? value.Text == "-" : value.Text == "sqrt"))
			{
				return value.Type == TermType.Operator ? args[0].Mul(new TDouble(-1)) : args[0].Pow(new TDouble(0.5));
			}
			Func<double, double> function = value.Type != TermType.Function || args.Length != 1 ? null : value.Text switch
			{
				"exp" => System.Math.Exp,
				"ln" => System.Math.Log,
				"sin" => System.Math.Sin,
				"cos" => System.Math.Cos,
				_ => null
			};
			if (function != null && args[0].HasUnits)
			{
				throw new GeneralException(Errors.WrongUnitsSystem);
			}
			return function == null ? null : BaseEntry.Make(function(args[0].ToDouble()), null);
		}

		private static BaseEntry Truth(bool value) => new TDouble(value ? 1 : 0);
	}

	public static class Elements
	{
		/// <summary>el(M, i) or el(M, i, j), 1-based; false and the evaluated call where it is no element.</summary>
		public static bool TryGetElementByIndex(Entry el, Store store, out Entry result)
		{
			Entry[] items = Array.ConvertAll(el.Items, item => Computation.Preprocessing(item, store));
			result = new Entry(el.Text, el.Type, items);
			int row = 0, col = 1;
			if (items.Length < 2 || items.Length > 3 || !Computation.IsMatrix(items[0], out int rows, out int cols) || !int.TryParse(items[1].Text, out row) || items.Length == 3 && !int.TryParse(items[2].Text, out col))
			{
				return false;
			}
			int index = items.Length == 3 ? (row - 1) * cols + col - 1 : row - 1;
			if (row < 1 || col < 1 || col > cols || index >= rows * cols)
			{
				return false;
			}
			result = items[0].Items[index];
			return true;
		}
	}
}

namespace SMath.Math.Numeric
{
	public static class Expression
	{
		/// <summary>The value as a number; 0^0 is an error unless the options ignore it.</summary>
		public static TNumber Calculate(Entry value, ActionContext context, CalculationOptions options = null)
		{
			Store store = (Store)context;
			bool ignoreZeroPowerZero = store.IgnoreZeroPowerZero;
			store.IgnoreZeroPowerZero = options != null && options.IgnoreZeroPowerZeroException;
			try
			{
				return Computation.NumericCalculation(value, store);
			}
			finally
			{
				store.IgnoreZeroPowerZero = ignoreZeroPowerZero;
			}
		}

		public static TNumber Calculate(Term[] value, ActionContext context, CalculationOptions options = null) => Calculate(Entry.Create(value), context, options);
	}
}
