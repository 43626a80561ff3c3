// A stand-in for the host program's API (see README.md): terms, expression trees, the parser of the
// worksheet's input text and the readable text form. It is not the host's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SMath.Manager
{
	public enum TermType
	{
		Operand,
		Operator,
		Function,
		Operation = Operator
	}

	public interface IPrimitive
	{
		string Text { get; }
		TermType Type { get; }
		int ArgsCount { get; }
	}

	/// <summary>
	/// One postfix term: an operand, or an operator or function that takes the ArgsCount
	/// expressions before it.
	/// </summary>
	public class Term : IPrimitive
	{
		public Term(string text, TermType type, int argsCount)
		{
			Text = text;
			Type = type;
			ArgsCount = argsCount;
		}

		public Term(IPrimitive primitive) : this(primitive.Text, primitive.Type, primitive.ArgsCount)
		{
		}

		public string Text { get; set; }

		public TermType Type { get; set; }

		public int ArgsCount { get; set; }

		public Term Clone() => new Term(this);
	}

	public static class Functions
	{
		public const string For = "for";
		public const string While = "while";
		public const string Line = "line";
		public const string If = "if";
		public const string Length = "length";
		public const string Rows = "rows";
		public const string Cols = "cols";
		public const string Row = "row";
		public const string Col = "col";
		public const string Range = "range";
		public const string Sum = "sum";
		public const string Product = "product";
		public const string Eval = "eval";
		public const string Mat = "mat";
		public const string Sys = "sys";
		public const string El = "el";
	}

	/// <summary>
	/// A node of an expression tree: an operand, or an operator or function with its arguments
	/// as Items. A matrix is the function mat whose items are the elements row by row, then
	/// the rows, then the cols.
	/// </summary>
	public class Entry
	{
		public Entry(string text) : this(text, TermType.Operand)
		{
		}

		public Entry(Term term) : this(term.Text, term.Type)
		{
		}

		public Entry(Entry entry) : this(entry.Text, entry.Type, Array.ConvertAll(entry.Items, item => new Entry(item)))
		{
		}

		public Entry(string text, TermType type, params Entry[] items)
		{
			Text = text;
			Type = type;
			Items = items;
		}

		public string Text { get; }

		public TermType Type { get; }

		public Entry[] Items { get; }

		public int ArgsCount => Items.Length;

		/// <summary>Builds the tree from postfix terms, each taking ArgsCount trees before it.</summary>
		public static Entry Create(IEnumerable<Term> terms)
		{
			Stack<Entry> stack = new Stack<Entry>();
			foreach (Term term in terms)
			{
				Entry[] items = new Entry[term.Type == TermType.Operand ? 0 : term.ArgsCount];
				for (int i = items.Length - 1; i >= 0; i--)
				{
					items[i] = stack.Pop();
				}
				stack.Push(new Entry(term.Text, term.Type, items));
			}
			if (stack.Count != 1)
			{
				throw new GeneralException(Errors.SyntaxError);
			}
			return stack.Pop();
		}

		public Term[] ToTerms() => ToTermsList().ToArray();

		public List<Term> ToTermsList()
		{
			List<Term> list = new List<Term>();
			AddTerms(list);
			return list;
		}

		private void AddTerms(List<Term> list)
		{
			foreach (Entry item in Items)
			{
				item.AddTerms(list);
			}
			list.Add(new Term(Text, Type, Items.Length));
		}

		/// <summary>The first leaf, e.g. i of i:=1.</summary>
		public Term GetVeryFirstLeast() => Items.Length == 0 ? new Term(Text, Type, 0) : Items[0].GetVeryFirstLeast();

		private static readonly string[][] Levels =
		{
			new[] { ":=" }, new[] { "|" }, new[] { "&" }, new[] { "≡", "≠", "<", ">", "≤", "≥" }, new[] { "+", "-" }, new[] { "*", "/" }
		};

		private const int UnaryLevel = 6, PowerLevel = 7, PrimaryLevel = 8;

		private int Precedence()
		{
			if (Type == TermType.Operator)
			{
				return Items.Length == 1 ? UnaryLevel : Text == "^" ? PowerLevel : Array.FindIndex(Levels, level => level.Contains(Text));
			}
			return Type == TermType.Operand && Text.StartsWith("-") ? UnaryLevel : PrimaryLevel;
		}

		private string ToString(int least) => Precedence() < least ? "(" + this + ")" : ToString();

		/// <summary>Readable infix text, which the parser reads back as the same tree.</summary>
		public override string ToString()
		{
			if (Type == TermType.Operand)
			{
				return Text;
			}
			if (Type == TermType.Function)
			{
				return Text + "(" + string.Join(", ", Items.Select(item => item.ToString(0))) + ")";
			}
			int precedence = Precedence();
			if (Items.Length == 1)
			{
				return Text + Items[0].ToString(PowerLevel);
			}
			bool rightAssociative = Text == "^" || Text == ":=";
			return Items[0].ToString(rightAssociative ? precedence + 1 : precedence) + Text + Items[1].ToString(rightAssociative ? precedence : precedence + 1);
		}

		private static readonly Regex Token = new Regex(@"\G\s*(?:(?<number>(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)|(?<name>'?[\p{L}_][\p{L}\p{Nd}_]*)|(?<string>""[^""]*"")|(?<symbol>:=|[-+*/^(),|&≡≠<>≤≥∞]))");

		/// <summary>
		/// Parses the worksheet's input text: numbers, names, units ('m), strings, ∞, calls
		/// f(a, b), parentheses, and the operators, lowest first: :=, |, &amp;, ≡ ≠ &lt; &gt; ≤ ≥,
		/// + -, * /, unary -, ^.
		/// </summary>
		public static Entry Parse(string text)
		{
			List<Match> tokens = new List<Match>();
			int position = 0;
			for (Match match = Token.Match(text); match.Success && match.Length > 0; match = Token.Match(text, position))
			{
				tokens.Add(match);
				position += match.Length;
			}
			if (text.Substring(position).Trim().Length > 0)
			{
				throw new GeneralException(Errors.SyntaxError);
			}
			int next = 0;
			Entry entry = new Parser(tokens).ParseLevel(0, ref next);
			if (next != tokens.Count)
			{
				throw new GeneralException(Errors.SyntaxError);
			}
			return entry;
		}

		private class Parser
		{
			private readonly List<Match> tokens;

			public Parser(List<Match> tokens)
			{
				this.tokens = tokens;
			}

			private string Peek(int next) => next < tokens.Count && tokens[next].Groups["symbol"].Success ? tokens[next].Groups["symbol"].Value : null;

			private void Expect(string symbol, ref int next)
			{
				if (Peek(next) != symbol)
				{
					throw new GeneralException(Errors.SyntaxError);
				}
				next++;
			}

			public Entry ParseLevel(int level, ref int next)
			{
				if (level == UnaryLevel)
				{
					if (Peek(next) == "-")
					{
						next++;
						return new Entry("-", TermType.Operator, ParseLevel(UnaryLevel, ref next));
					}
					Entry power = ParsePrimary(ref next);
					if (Peek(next) == "^")
					{
						next++;
						return new Entry("^", TermType.Operator, power, ParseLevel(UnaryLevel, ref next));
					}
					return power;
				}
				Entry left = ParseLevel(level + 1, ref next);
				while (Peek(next) != null && Levels[level].Contains(Peek(next)))
				{
					string symbol = Peek(next++);
					// := groups to the right, the others to the left.
					left = new Entry(symbol, TermType.Operator, left, ParseLevel(level == 0 ? 0 : level + 1, ref next));
				}
				return left;
			}

			private Entry ParsePrimary(ref int next)
			{
				if (next >= tokens.Count)
				{
					throw new GeneralException(Errors.SyntaxError);
				}
				Match token = tokens[next++];
				if (token.Groups["symbol"].Success)
				{
					if (token.Groups["symbol"].Value == "∞")
					{
						return new Entry("∞");
					}
					next--;
					Expect("(", ref next);
					Entry inner = ParseLevel(0, ref next);
					Expect(")", ref next);
					return inner;
				}
				if (!token.Groups["name"].Success || token.Value.Trim().StartsWith("'") || Peek(next) != "(")
				{
					return new Entry(token.Value.Trim());
				}
				next++;
				List<Entry> arguments = new List<Entry>();
				while (Peek(next) != ")")
				{
					if (arguments.Count > 0)
					{
						Expect(",", ref next);
					}
					arguments.Add(ParseLevel(0, ref next));
				}
				next++;
				return new Entry(token.Groups["name"].Value, TermType.Function, arguments.ToArray());
			}
		}
	}

	public static class Expression
	{
		/// <summary>
		/// Splits the first count postfix terms into their consecutive whole sub-expressions: for
		/// x y 2 1 mat and count 4, [x] [y] [2] [1].
		/// </summary>
		public static Term[][] Split(Term[] terms, int count)
		{
			List<List<Term>> parts = new List<List<Term>>();
			for (int i = 0; i < count; i++)
			{
				int argsCount = terms[i].Type == TermType.Operand ? 0 : terms[i].ArgsCount;
				List<Term> part = new List<Term>();
				for (int k = parts.Count - argsCount; k < parts.Count; k++)
				{
					part.AddRange(parts[k]);
				}
				parts.RemoveRange(parts.Count - argsCount, argsCount);
				part.Add(terms[i]);
				parts.Add(part);
			}
			return parts.Select(part => part.ToArray()).ToArray();
		}
	}

	public static class TermsConverter
	{
		/// <summary>Makes text safe inside a quoted string, which ends at the next double quote.</summary>
		public static string EncodeText(string text) => text.Replace("\"", "'");
	}
}
