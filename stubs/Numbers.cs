// A stand-in for the host program's API (see README.md): real numbers with units, matrices of
// numbers and infinity. It is not the host's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SMath.Manager;

namespace SMath.Math
{
	public static class MathMethods
	{
		/// <summary>Text that reads back as the same number: -9.9, 1E-14.</summary>
		public static string LongNumber(double value) => value.ToString("R", CultureInfo.InvariantCulture);

		public static bool IsNumber(string text) => Regex.IsMatch(text, @"^[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?$");

		/// <summary>Whether the entry is a number or a quoted string.</summary>
		public static bool IsTextOrNumber(Entry entry) => entry.Type == TermType.Operand && (IsNumber(entry.Text) || entry.Text.Length > 1 && entry.Text.StartsWith("\"") && entry.Text.EndsWith("\""));
	}
}

namespace SMath.Math.Numeric
{
	public class CalculationOptions
	{
		public bool IgnoreZeroPowerZeroException { get; set; }
	}

	public enum InfType
	{
		P_INF,
		N_INF
	}

	/// <summary>
	/// A value: a real number with units, a matrix of numbers, or infinity. The arithmetic is on
	/// real numbers with units; a matrix takes part in none.
	/// </summary>
	public abstract class BaseEntry
	{
		/// <summary>Unit names ('m) with their powers; null or empty for none. Never changed once set.</summary>
		public SortedDictionary<string, double> Units { get; set; }

		public bool HasUnits => Units != null && Units.Count > 0;

		protected static readonly SortedDictionary<string, double> None = new SortedDictionary<string, double>();

		/// <summary>The real value; NaN for what is not one number, such as a matrix.</summary>
		public abstract double ToDouble();

		/// <summary>Postfix terms at full precision.</summary>
		public abstract Term[] ToTerms();

		/// <summary>
		/// Postfix terms of the formatted value. digits: the decimal places kept. exponentialThreshold:
		/// a number whose decimal exponent reaches this, up or down, is written as mantissa E
		/// exponent. fractionsType: fractions are not shown as such here, so it changes nothing.
		/// trailingZeros: the decimals are padded with zeros to digits. trim: the surplus decimals are
		/// cut off instead of rounded. rounding: how a midpoint rounds.
		/// </summary>
		public abstract Term[] ToTerms(int digits, int exponentialThreshold, bool fractionsType, bool trailingZeros, bool trim, MidpointRounding rounding);

		internal static BaseEntry Make(double value, SortedDictionary<string, double> units) =>
			double.IsInfinity(value) ? new TInfinity(value > 0 ? InfType.P_INF : InfType.N_INF) : new TDouble(value) { Units = units };

		private static bool SameUnits(BaseEntry a, BaseEntry b) => !a.HasUnits && !b.HasUnits || a.HasUnits && b.HasUnits && a.Units.Count == b.Units.Count && a.Units.All(unit => b.Units.TryGetValue(unit.Key, out double power) && power == unit.Value);

		private static SortedDictionary<string, double> Combine(BaseEntry a, BaseEntry b, double sign)
		{
			SortedDictionary<string, double> units = new SortedDictionary<string, double>(a.Units ?? None);
			foreach (KeyValuePair<string, double> unit in b.Units ?? None)
			{
				units[unit.Key] = (units.TryGetValue(unit.Key, out double power) ? power : 0) + sign * unit.Value;
				if (units[unit.Key] == 0)
				{
					units.Remove(unit.Key);
				}
			}
			return units;
		}

		private double Real()
		{
			double value = ToDouble();
			if (double.IsNaN(value))
			{
				throw new GeneralException(Errors.InputMustBeNumeric);
			}
			return value;
		}

		/// <summary>Adds: the units must be equal, but a unitless 0 may be added to any.</summary>
		public BaseEntry Com(BaseEntry b)
		{
			if (!SameUnits(this, b) && !(Real() == 0 && !HasUnits) && !(b.Real() == 0 && !b.HasUnits))
			{
				throw new GeneralException(Errors.WrongUnitsSystem);
			}
			return Make(Real() + b.Real(), HasUnits ? Units : b.Units);
		}

		public BaseEntry Sub(BaseEntry b) => Com(b.Mul(new TDouble(-1)));

		public BaseEntry Mul(BaseEntry b) => Make(Real() * b.Real(), Combine(this, b, 1));

		public BaseEntry Div(BaseEntry b)
		{
			if (b.Real() == 0)
			{
				throw new GeneralException(Errors.DivisionByZero);
			}
			return Make(Real() / b.Real(), Combine(this, b, -1));
		}

		public BaseEntry Pow(BaseEntry b)
		{
			if (b.HasUnits)
			{
				throw new GeneralException(Errors.WrongUnitsSystem);
			}
			double power = b.Real();
			return Make(System.Math.Pow(Real(), power), new SortedDictionary<string, double>((Units ?? None).ToDictionary(unit => unit.Key, unit => unit.Value * power)));
		}

		public static bool operator <(BaseEntry a, BaseEntry b) => a.Real() < b.Real();

		public static bool operator >(BaseEntry a, BaseEntry b) => a.Real() > b.Real();
	}

	public class TDouble : BaseEntry
	{
		public TDouble(double value)
		{
			if (double.IsNaN(value))
			{
				throw new GeneralException(Errors.ComputingIsNotPossible);
			}
			Value = value;
		}

		public double Value { get; }

		public override double ToDouble() => Value;

		public override Term[] ToTerms() => WithUnits(MathMethods.LongNumber(Value));

		public override Term[] ToTerms(int digits, int exponentialThreshold, bool fractionsType, bool trailingZeros, bool trim, MidpointRounding rounding)
		{
			int exponent = Value == 0 ? 0 : (int)System.Math.Floor(System.Math.Log10(System.Math.Abs(Value)));
			bool exponential = System.Math.Abs(exponent) >= exponentialThreshold;
			double mantissa = exponential ? Value / System.Math.Pow(10, exponent) : Value;
			decimal scale = trim ? (decimal)System.Math.Pow(10, digits) : 1;
			mantissa = trim ? (double)(decimal.Truncate((decimal)mantissa * scale) / scale) : System.Math.Round(mantissa, System.Math.Min(digits, 15), rounding);
			string text = mantissa.ToString(trailingZeros ? "F" + digits : "0." + new string('#', digits), CultureInfo.InvariantCulture);
			return WithUnits(exponential ? text + "E" + exponent : text);
		}

		/// <summary>The number times its units, those of a negative power divided: 2*'m/'s^2.</summary>
		private Term[] WithUnits(string number)
		{
			List<Term> terms = new List<Term> { new Term(number, TermType.Operand, 0) };
			foreach (KeyValuePair<string, double> unit in Units ?? None)
			{
				terms.Add(new Term(unit.Key, TermType.Operand, 0));
				if (System.Math.Abs(unit.Value) != 1)
				{
					terms.Add(new Term(MathMethods.LongNumber(System.Math.Abs(unit.Value)), TermType.Operand, 0));
					terms.Add(new Term("^", TermType.Operator, 2));
				}
				terms.Add(new Term(unit.Value > 0 ? "*" : "/", TermType.Operator, 2));
			}
			return terms.ToArray();
		}
	}

	public class TInfinity : BaseEntry
	{
		public TInfinity(InfType inf)
		{
			this.inf = inf;
		}

		public readonly InfType inf;

		public override double ToDouble() => inf == InfType.P_INF ? double.PositiveInfinity : double.NegativeInfinity;

		public override Term[] ToTerms() => inf == InfType.P_INF ? new[] { new Term("∞", TermType.Operand, 0) } : new[] { new Term("∞", TermType.Operand, 0), new Term("-", TermType.Operator, 1) };

		public override Term[] ToTerms(int digits, int exponentialThreshold, bool fractionsType, bool trailingZeros, bool trim, MidpointRounding rounding) => ToTerms();
	}

	public class TMatrix : BaseEntry
	{
		public TMatrix(TNumber[,] elements)
		{
			Elements = elements;
		}

		public TNumber[,] Elements { get; }

		public override double ToDouble() => double.NaN;

		public override Term[] ToTerms() => ToTerms(element => element.obj.ToTerms());

		public override Term[] ToTerms(int digits, int exponentialThreshold, bool fractionsType, bool trailingZeros, bool trim, MidpointRounding rounding) =>
			ToTerms(element => element.obj.ToTerms(digits, exponentialThreshold, fractionsType, trailingZeros, trim, rounding));

		/// <summary>The elements row by row, then rows, cols and mat.</summary>
		private Term[] ToTerms(Func<TNumber, Term[]> elementTerms)
		{
			int rows = Elements.GetLength(0), cols = Elements.GetLength(1);
			List<Term> terms = new List<Term>();
			for (int i = 0; i < rows * cols; i++)
			{
				terms.AddRange(elementTerms(Elements[i / cols, i % cols]));
			}
			terms.Add(new Term(rows.ToString(), TermType.Operand, 0));
			terms.Add(new Term(cols.ToString(), TermType.Operand, 0));
			terms.Add(new Term(Functions.Mat, TermType.Function, rows * cols + 2));
			return terms.ToArray();
		}
	}

	/// <summary>A number of the numeric calculation, as a wrapped BaseEntry.</summary>
	public class TNumber
	{
		public TNumber(BaseEntry obj)
		{
			this.obj = obj;
		}

		public readonly BaseEntry obj;

		public static implicit operator TNumber(double value) => new TNumber(new TDouble(value));

		public static implicit operator TNumber(BaseEntry value) => new TNumber(value);

		/// <summary>Throws an InvalidCastException when the number is not infinite.</summary>
		public static explicit operator TInfinity(TNumber number) => (TInfinity)number.obj;

		public static TNumber operator +(TNumber a, TNumber b) => a.obj.Com(b.obj);

		public static TNumber operator -(TNumber a, TNumber b) => a.obj.Sub(b.obj);

		public static TNumber operator -(TNumber a) => a.obj.Mul(new TDouble(-1));

		public static TNumber operator *(TNumber a, TNumber b) => a.obj.Mul(b.obj);

		public static TNumber operator /(TNumber a, TNumber b) => a.obj.Div(b.obj);

		public static bool operator <(TNumber a, TNumber b) => a.obj < b.obj;

		public static bool operator >(TNumber a, TNumber b) => a.obj > b.obj;

		public static bool operator ==(TNumber a, TNumber b) => a is null || b is null ? a is null && b is null : a.obj.ToDouble() == b.obj.ToDouble();

		public static bool operator !=(TNumber a, TNumber b) => !(a == b);

		public override bool Equals(object other) => other is TNumber number && this == number;

		public override int GetHashCode() => obj.ToDouble().GetHashCode();

		/// <summary>The real part: the stand-in has real numbers only.</summary>
		public TNumber Re() => this;

		public TNumber Trunc() => Apply(System.Math.Truncate);

		public TNumber Ln() => Apply(System.Math.Log);

		public TNumber Round(double digits) => Apply(value => System.Math.Round(value, (int)digits));

		public int ToInt32() => Convert.ToInt32(obj.ToDouble());

		private TNumber Apply(Func<double, double> function) => new TDouble(function(obj.ToDouble())) { Units = obj.Units };
	}
}
