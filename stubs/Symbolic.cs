// A stand-in for the host program's API (see README.md): symbolic items, differentiation and
// simplification. It is not the host's code.
using System;
using System.Globalization;
using System.Linq;
using SMath.Manager;

namespace SMath.Math.Symbolic
{
	/// <summary>
	/// A symbolic item: a tree like Entry, whose numbers carry their Value, and whose Negative and
	/// Inverse flags stand for -item and 1/item (the sign first).
	/// </summary>
	public class MItem
	{
		public MItem(double value) : this(new MItem[0], MathMethods.LongNumber(value), value, TermType.Operand, false, false)
		{
		}

		public MItem(MItem item) : this(Array.ConvertAll(item.Items, element => new MItem(element)), item.Text, item.Value, item.Type, item.Negative, item.Inverse)
		{
		}

		public MItem(MItem[] items, string text, double? value, TermType type, bool negative, bool inverse)
		{
			Items = items;
			Text = text;
			Value = value;
			Type = type;
			Negative = negative;
			Inverse = inverse;
		}

		public string Text { get; }

		public TermType Type { get; }

		public MItem[] Items { get; }

		public int ArgsCount => Items.Length;

		public double? Value { get; }

		public bool Negative { get; set; }

		public bool Inverse { get; set; }

		public MItem this[int index] => Items[index];

		public static implicit operator MItem(double value) => new MItem(value);

		public static MItem operator -(MItem item) => new MItem(item) { Negative = !item.Negative };

		public static MItem operator /(MItem a, MItem b) => FromEntry(new Entry("/", TermType.Operator, a.ToEntry(), b.ToEntry()));

		public static bool operator ==(MItem a, MItem b) => a is null ? b is null : !(b is null) && a.MathEqual(b);

		public static bool operator !=(MItem a, MItem b) => !(a == b);

		public override bool Equals(object other) => other is MItem item && MathEqual(item);

		public override int GetHashCode() => Value?.GetHashCode() ?? Text.GetHashCode();

		public static MItem FromEntry(Entry entry) =>
			new MItem(Array.ConvertAll(entry.Items, FromEntry), entry.Text, entry.Type == TermType.Operand && MathMethods.IsNumber(entry.Text) ? double.Parse(entry.Text, CultureInfo.InvariantCulture) : (double?)null, entry.Type, false, false);

		/// <summary>The item with the given flags taken off.</summary>
		public MItem GetItemWithOptions(bool negative, bool inverse) => new MItem(this) { Negative = Negative && !negative, Inverse = Inverse && !inverse };

		/// <summary>Equal trees: numbers by value, the rest by text, flags and items.</summary>
		public bool MathEqual(MItem other) =>
			Type == other.Type && Negative == other.Negative && Inverse == other.Inverse && (Value.HasValue && other.Value.HasValue ? Value == other.Value : Text == other.Text)
			&& Items.Length == other.Items.Length && Items.Zip(other.Items, (a, b) => a.MathEqual(b)).All(equal => equal);

		public bool ContainsUnits() => Type == TermType.Operand ? Text.StartsWith("'") : Items.Any(item => item.ContainsUnits());

		public Entry ToEntry()
		{
			Entry entry = new Entry(Text, Type, Array.ConvertAll(Items, item => item.ToEntry()));
			if (Negative)
			{
				entry = new Entry("-", TermType.Operator, entry);
			}
			return Inverse ? new Entry("/", TermType.Operator, new Entry("1"), entry) : entry;
		}

		public Term[] ToTerms() => ToEntry().ToTerms();
	}

	/// <summary>A mat item: the elements row by row, then rows and cols.</summary>
	public class MMatrix : MItem
	{
		public MMatrix(bool negative, bool inverse, int rows, int cols) : this(new MItem[rows * cols].Concat(new MItem[] { rows, cols }).ToArray(), negative, inverse)
		{
		}

		public MMatrix(MItem[] items, bool negative, bool inverse) : base(items, Functions.Mat, null, TermType.Function, negative, inverse)
		{
		}

		public MItem this[int row, int col]
		{
			set => Items[row * (int)Items[Items.Length - 1].Value + col] = value;
		}
	}

	public static class Constants
	{
		public static MItem One { get; } = new MItem(1);

		public static MItem OneCopy => new MItem(1);
	}

	public static class Converter
	{
		public static MItem ToMItem(Term[] terms) => MItem.FromEntry(Entry.Create(terms));
	}

	public static class Expression
	{
		/// <summary>
		/// The derivative by a name or by el(v, i), simplified: numbers folded, 0 and 1 dropped.
		/// It knows + - * / ^, unary minus, sqrt, exp, ln, sin and cos.
		/// </summary>
		public static MItem DifferentiateEx(MItem expression, MItem variable, ActionContext context) => MItem.FromEntry(Derivative(expression.ToEntry(), variable.ToEntry()));

		/// <summary>Evaluates with the host's own built-ins only, asking no plug-in.</summary>
		public static MItem SimplifyEx(Entry value, Store store)
		{
			bool hostOnly = store.HostOnly;
			store.HostOnly = true;
			try
			{
				return Computation.SymbolicCalculation(value, store);
			}
			finally
			{
				store.HostOnly = hostOnly;
			}
		}

		private static readonly Entry Zero = new Entry("0"), One = new Entry("1");

		private static bool Same(Entry a, Entry b) => a.ToString() == b.ToString();

		private static bool Contains(Entry expression, Entry variable) => Same(expression, variable) || expression.Items.Any(item => Contains(item, variable));

		private static Entry Derivative(Entry e, Entry v)
		{
			if (Same(e, v))
			{
				return One;
			}
			if (!Contains(e, v))
			{
				return Zero;
			}
			Entry a = e.Items[0];
			Entry da = Derivative(a, v);
			if (e.Type == TermType.Operator && e.ArgsCount == 2)
			{
				Entry b = e.Items[1];
				Entry db = Derivative(b, v);
				switch (e.Text)
				{
					case "+":
						return Add(da, db);
					case "-":
						return Sub(da, db);
					case "*":
						return Add(Mul(da, b), Mul(a, db));
					case "/":
						return Div(Sub(Mul(da, b), Mul(a, db)), Pow(b, new Entry("2")));
					case "^":
						return Contains(b, v) ? Mul(e, Add(Mul(db, new Entry("ln", TermType.Function, a)), Div(Mul(b, da), a))) : Mul(Mul(b, Pow(a, Sub(b, One))), da);
				}
			}
			if (e.ArgsCount == 1)
			{
				switch (e.Type == TermType.Operator ? "-" : e.Text)
				{
					case "-":
						return Neg(da);
					case "sqrt":
						return Div(da, Mul(new Entry("2"), e));
					case "exp":
						return Mul(e, da);
					case "ln":
						return Div(da, a);
					case "sin":
						return Mul(new Entry("cos", TermType.Function, a), da);
					case "cos":
						return Neg(Mul(new Entry("sin", TermType.Function, a), da));
				}
			}
			throw new MathException(Errors.ComputingIsNotPossible, e);
		}

		private static bool IsNumber(Entry e) => e.Type == TermType.Operand && MathMethods.IsNumber(e.Text);

		private static bool Is(Entry e, double value) => IsNumber(e) && double.Parse(e.Text, CultureInfo.InvariantCulture) == value;

		private static Entry Fold(string text, params Entry[] items)
		{
			Entry entry = new Entry(text, TermType.Operator, items);
			return items.All(IsNumber) ? Entry.Create(Computation.Number(entry, true).ToTerms()) : entry;
		}

		private static Entry Add(Entry a, Entry b) => Is(a, 0) ? b : Is(b, 0) ? a : Fold("+", a, b);

		private static Entry Sub(Entry a, Entry b) => Is(b, 0) ? a : Is(a, 0) ? Neg(b) : Fold("-", a, b);

		private static Entry Neg(Entry a) => Is(a, 0) ? Zero : Fold("-", a);

		private static Entry Div(Entry a, Entry b) => Is(a, 0) ? Zero : Is(b, 1) ? a : Fold("/", a, b);

		private static Entry Pow(Entry a, Entry b) => Is(b, 0) ? One : Is(b, 1) ? a : Fold("^", a, b);

		/// <summary>A number goes first, and is folded into a product that starts with one: 3*(2*x) is 6*x.</summary>
		private static Entry Mul(Entry a, Entry b)
		{
			if (Is(a, 0) || Is(b, 0))
			{
				return Zero;
			}
			if (Is(a, 1) || Is(b, 1))
			{
				return Is(a, 1) ? b : a;
			}
			if (IsNumber(b) && !IsNumber(a))
			{
				return Mul(b, a);
			}
			if (IsNumber(a) && b.Type == TermType.Operator && b.Text == "*" && IsNumber(b.Items[0]))
			{
				return Mul(Fold("*", a, b.Items[0]), b.Items[1]);
			}
			return Fold("*", a, b);
		}
	}
}
