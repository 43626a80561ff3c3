/*
 * Gives numeric and symbolic helpers to an SMath plugin: Simpson integration, root search over an
 * interval, a Gamma approximation, repeated differentiation and a Jacobian for systems of
 * equations. Integration and solving both reach the function by substituting a sample value for
 * the variable through PrimitiveToFunction, then preprocessing and calculating with the shared
 * EmptyOptions. The Store is the shared state. Some methods add temporary definitions or
 * terminators to it and remove them in finally blocks, so each call leaves the store as it found
 * it, even on error.
 */
using System;
using System.Collections.Generic;

using SMath.Math;
using SMath.Manager;
using SMath.Math.Symbolic;
using SMath.Math.Numeric;

namespace SpecialFunctions
{
	public class Approximations
	{
		#region PrimitiveToFunction

		/// <summary>
		/// Builds a fresh term array: each term whose text and type match the variable becomes the
		/// numeric operand, and every other term is cloned, so the caller's expression is never
		/// changed. Example: terms x 2 * with x and par 3 give 3 2 *, which is preprocessed and
		/// calculated.
		/// </summary>
		private static TNumber PrimitiveToFunction(Term[] value, Term equationalVariable, double par, Store store)
		{
			Term t_par = new Term(MathMethods.LongNumber(par), TermType.Operand, 0);
			Term[] terms = new Term[value.Length];
			for (int i = 0; i < value.Length; i++)
			{
				if ((value[i].Text == equationalVariable.Text) && (value[i].Type == equationalVariable.Type))
				{
					terms[i] = t_par.Clone();
				}
				else
				{
					terms[i] = value[i].Clone();
				}
			}
			Entry ptr = Computation.Preprocessing(Entry.Create(terms), store);
			return SMath.Math.Numeric.Expression.Calculate(ptr, (ActionContext)store, EmptyOptions);
		}

		/// <summary>
		/// Used when the sample point is a BaseEntry, for example one carrying units. It defines
		/// the variable in the store instead of rewriting the terms, and the finally block removes
		/// the last store entry, so the definition does not survive the call even when calculation
		/// throws.
		/// </summary>
		private static BaseEntry PrimitiveToFunction(Term[] value, Term equationalVariable, BaseEntry par, Store store)
		{
			store.AddDefinition(equationalVariable.Text, Entry.Create(par.ToTerms()));
			try
			{
				return SMath.Math.Numeric.Expression.Calculate(Computation.Preprocessing(Entry.Create(value), store), (ActionContext)store, EmptyOptions).obj;
			}
			finally
			{
				store.RemoveAt(store.Count - 1);
			}
		}

		#endregion

		#region Matrices

		/// <summary>
		/// Reads only the first n items. An item with a cached numeric Value has its sign and then
		/// its inverse flag applied, so Value 4 with both flags gives -4 and then -0.25. Other
		/// items are calculated, and a NaN or infinite result aborts with ComputingIsNotPossible.
		/// </summary>
		internal static double[] ToDoubleArray(MItem[] items, int n, Store store)
		{
			double[] vars = new double[n];
			for (int i = 0; i < n; i++)
			{
				double value;
				MItem item = items[i];
				if (item.Value != null)
				{
					value = item.Value.Value;
					if (item.Negative) value = -value;
					if (item.Inverse) value = 1.0 / value;
				}
				else
				{
					value = SMath.Math.Numeric.Expression.Calculate(item.ToTerms(), (ActionContext)store, EmptyOptions).obj.ToDouble();
				}
				if (Double.IsNaN(value) || Double.IsInfinity(value)) throw new GeneralException(Errors.ComputingIsNotPossible);
				vars[i] = value;
			}
			return vars;
		}

		/// <summary>
		/// Element-wise from minus to. The length comes from from, so to must be at least as long.
		/// </summary>
		internal static double[] SubstructDoubleArray(double[] from, double[] to)
		{
			double[] buff = new double[from.Length];
			for (int i = 0; i < from.Length; i++)
			{
				buff[i] = from[i] - to[i];
			}
			return buff;
		}

		// for recursion
		internal static MItem Subs(MItem item, MItem[] from, double[] to) // change arguments from nameOfVariable on a number
		{
			// When a match is found, the number replaces the whole item with the item's sign and
			// inverse reapplied. Otherwise the method recurses into the children and overwrites
			// item.Items in place. Scanning from the end means the last of any duplicate entries
			// in from wins.
			for (int j = (from.Length - 1); j >= 0; j--)
			{
				bool negative = item.Negative;
				bool inverse = item.Inverse;
				MItem dest = item;
				// An item carrying a sign or inverse flag is compared through the variant returned
				// by GetItemWithOptions rather than as it stands.
				if ((negative || inverse))
				{
					dest = item.GetItemWithOptions(negative, inverse);
				}
				if (dest.MathEqual(from[j]))
				{
					dest = new MItem(to[j]);
					if (negative) dest = -dest;
					if (inverse) dest = (MItem)1.0 / dest;
					return dest;
				}
			}
			for (int j = (item.Items.Length - 1); j >= 0; j--)
			{
				item.Items[j] = Approximations.Subs(item.Items[j], from, to);
			}
			return item;
		}

		/// <summary>
		/// args[1] holds the unknowns and args[0] the equations, each either a single expression or
		/// a one-column Mat. The result has one row per equation and one column per unknown, with
		/// entry [r, c] the derivative of equation r by unknown c. The equations come back as an
		/// n-by-1 matrix.
		/// </summary>
		internal static MMatrix GetJacobMatrix(Term[][] args, out MMatrix equations, out MItem[] variables, out bool singleEqu, ref Store store)
		{
			Term[][] terms;
			Term[][] terms2;
			int numberOfEq = 0;
			// A trailing Mat term means the value is already a matrix, so preprocessing runs only
			// for other input. The two terms before Mat are read as rows then columns.
			if (args[1][args[1].Length - 1].Text != Functions.Mat)
				args[1] = SMath.Math.Computation.Preprocessing(args[1], ref store);
			if (args[1][args[1].Length - 1].Text == Functions.Mat)
			{
				// The unknowns must form a single column.
				if (Convert.ToInt32(args[1][args[1].Length - 2].Text) != 1) throw new GeneralException(Errors.InvalidEquation);
				terms2 = SMath.Manager.Expression.Split(args[1], args[1].Length - 1);
				numberOfEq = Convert.ToInt32(args[1][args[1].Length - 3].Text);
				singleEqu = false;
			}
			else
			{
				terms2 = new Term[][] { args[1] };
				numberOfEq = 1;
				singleEqu = true;
			}

			List<string> variablesAnalysis = new List<string>();
			int j = 0;
			// An operand counts as a name when its text starts with neither a digit nor the
			// decimal symbol. The cumulative count j must equal i + 1 after each element, so each
			// element must be exactly one name. A repeated name still passes this check but is
			// recorded only once.
			for (int i = 0; i < terms2.Length - 2; i++) // terms2 is array term
			{
				for (int k = 0; k < terms2[i].Length; k++) // collect unique variables with no number values
				{
					if (terms2[i][k].Type == TermType.Operand && terms2[i][k].Text.Length > 0 && !Char.IsDigit(terms2[i][k].Text[0]) && !terms2[i][k].Text[0].Equals(SMath.Manager.GlobalProfile.DecimalSymbolStandard))
					{
						if (!variablesAnalysis.Contains(terms2[i][k].Text))
						{
							variablesAnalysis.Add(terms2[i][k].Text);
						}
						j++;
					}
				}
				if (i != j - 1) throw new GeneralException(Errors.InvalidEquation);
			}

			// add new variables in store
			int count = store.Count;
			for (int i = 0; i < variablesAnalysis.Count; i++) // add variables in store
			{
				// The unknowns are registered as terminators so that symbolic calculation keeps
				// them as symbols. They are removed again in finally, by the count taken before,
				// even when the calculation throws.
				store.AddTerminator(new Term(variablesAnalysis[i], TermType.Operand, 0));
			}

			// Done in order: the unknowns are already terminators here, so symbolic calculation of
			// the equations keeps them as symbols.
			try
			{
				// Converts terms into a symbolic entry
				args[0] = Computation.SymbolicCalculation(args[0], ref store);
				// The equation column must be one column wide and have as many rows as there are
				// unknowns.
				if (args[0][args[0].Length - 1].Text == Functions.Mat)
				{
					if (Convert.ToInt32(args[0][args[0].Length - 2].Text) != 1) throw new GeneralException(Errors.InvalidEquation);
					if (Convert.ToInt32(args[0][args[0].Length - 3].Text) != numberOfEq) throw new GeneralException(Errors.InvalidEquation);
					terms = SMath.Manager.Expression.Split(args[0], args[0].Length - 1);
				}
				else
				{
					terms = new Term[][] { args[0] };
				}

				// change "=" on "-"
				for (int i = terms.Length - 1; i >= 0; i--)
				{
					// Scanning each postfix equation from its end, the first ≡ met is replaced by
					// a binary minus, so a ≡ b becomes a - b, which is zero at a solution. Only
					// that first one is replaced, and an inequality met before it throws
					// ExpectedEquation.
					for (int k = terms[i].Length - 1; k >= 0; k--)
					{
						if (terms[i][k].Type == TermType.Operation)
						{
							string text = terms[i][k].Text;
							if (text == "≡")
							{
								terms[i][k] = new Term("-", TermType.Operation, 2);
								break;
							}
							if (text == "<" || text == ">" || text == "≤" || text == "≥" || text == "≠")
								throw new GeneralException(Errors.ExpectedEquation);
						}
					}
				}

				// compute a Jacobian matrix
				variables = new MItem[numberOfEq]; // variables
				// The last two entries, n then 1, follow the same rows-then-columns layout as the
				// Mat terms read above, so the constructor at the end builds an n-by-1 column from
				// the n expressions.
				MItem[] prototypes = new MItem[numberOfEq + 2]; // равенства expressions
				prototypes[numberOfEq] = numberOfEq;
				prototypes[numberOfEq + 1] = 1.0;
				MMatrix matrix = new MMatrix(false, false, numberOfEq, numberOfEq);
				for (int i = numberOfEq - 1; i >= 0; i--) // collect expressions
				{
					prototypes[i] = Converter.ToMItem(terms[i]);
					variables[i] = Converter.ToMItem(terms2[i]);
				}
				for (int j2 = 0; j2 < numberOfEq; j2++)
					for (int j1 = 0; j1 < numberOfEq; j1++)
					{
						matrix[j2, j1] = SMath.Math.Symbolic.Expression.DifferentiateEx(new MItem(prototypes[j2]), variables[j1], (ActionContext)store);
					}

				equations = new MMatrix(prototypes, false, false);
				return matrix;
			}
			finally
			{
				// Removes exactly the entries added after count was taken, which are the
				// terminators registered above.
				store.RemoveRange(count, store.Count - count);
			}
		}

		#endregion

		#region Numerics

		/// <summary>
		/// The variable must be a single non-numeric term. Limits are evaluated to BaseEntry
		/// values. The integral is computed by composite Simpson's rule with
		/// sessionProfile.IntegralAccuracy subintervals, on doubles when neither limit has units
		/// and on BaseEntry values otherwise.
		/// </summary>
		internal static TNumber NumericIntegration(SessionProfile sessionProfile, Term[] expression, Term[] variable, Term[] bottomLimit, Term[] topLimit, Store store)
		{
			if ((variable.Length > 1) || MathMethods.IsNumber(variable[0].Text)) throw new GeneralException(Errors.IndependentVariableMissing);
			BaseEntry be_bottomLimit = null;
			BaseEntry be_topLimit = null;

			try
			{
				// an integral from 0 to infinity is mapped onto the interval from 0 to 1
				bool options = false;
				try
				{
					// The cast throws unless the top limit evaluates to an infinity. A lower limit
					// with units also throws. The empty catch then falls through to ordinary
					// evaluation of both limits.
					if (((TInfinity)SMath.Math.Numeric.Expression.Calculate(topLimit, (ActionContext)store)).inf == InfType.P_INF)
					{
						be_bottomLimit = SMath.Math.Numeric.Expression.Calculate(bottomLimit, (ActionContext)store).obj;
						if (be_bottomLimit.HasUnits) throw new Exception();
						if (be_bottomLimit.ToDouble() == 0) // for lower the infinity limit
						{
							int length = 0;
							for (int i = 0; i < expression.Length; i++)
							{
								if (expression[i].Text == variable[0].Text)
								{
									length += 1;
								}
							}

							// The postfix result is f(y), then f(1/y), then y 2 ^ / +, which is
							// f(y) + f(1/y)/y^2. Integrating this over 0 to 1 equals integrating f
							// over 0 to infinity. Each matched occurrence grows from one term to
							// three, giving 2·(L + k) + 5 terms. Example: expression x (L = 1, k =
							// 1) gives 9 terms: x 1 x / x 2 ^ / +.
							length = 2 * (expression.Length + length) + 5;
							Term[] terms = new Term[length];
							for (int i = 0; i < expression.Length; i++)
								terms[i] = expression[i].Clone();

							int index = expression.Length;
							for (int i = 0; index < terms.Length - 5;)
							{
								if ((expression[i].Text == variable[0].Text) && (expression[i].Type == variable[0].Type) && (expression[i].ArgsCount == variable[0].ArgsCount))
								{
									terms[index++] = new Term("1", TermType.Operand, 0);    // 1
									terms[index++] = expression[i].Clone();                // y
									terms[index++] = new Term("/", TermType.Operation, 2); // /
								}
								else
								{
									terms[index++] = expression[i].Clone();
								}
								i++;
							}

							terms[terms.Length - 5] = variable[0].Clone(); // independent variable "y"

							terms[terms.Length - 4] = new Term("2", TermType.Operand, 0);    // 2
							terms[terms.Length - 3] = new Term("^", TermType.Operation, 2); // ^
							terms[terms.Length - 2] = new Term("/", TermType.Operation, 2); // /
							terms[terms.Length - 1] = new Term("+", TermType.Operation, 2); // +

							expression = terms;

							// The lower end is kept just above zero because the rewritten
							// integrand divides by y.
							be_bottomLimit = new TDouble(1e-14);// close but it's not 0
							be_topLimit = new TDouble(1);
							options = true;
						}
					}
				}
				catch { }
				if (!options)
				{
					be_bottomLimit = SMath.Math.Numeric.Expression.Calculate(bottomLimit, (ActionContext)store).obj;
					be_topLimit = SMath.Math.Numeric.Expression.Calculate(topLimit, (ActionContext)store).obj;
				}

				if ((be_bottomLimit == null) || (be_topLimit == null) || Double.IsNaN(be_bottomLimit.ToDouble()) || Double.IsNaN(be_topLimit.ToDouble()))
					throw new Exception();
			}
			catch (GeneralException)
			{
				throw;
			}
			catch
			{
				throw new GeneralException(Errors.LimitsOfIntAreNotValid);
			}

			BaseEntry step;
			BaseEntry initialPoint;
			Boolean minus=false;
			// Reversed limits are swapped so the step is positive, and the sign is restored at the
			// end through minus.
			if (be_topLimit<be_bottomLimit)
			{
				BaseEntry swap = be_topLimit;
				be_topLimit = be_bottomLimit;
				be_bottomLimit = swap;
				minus = true;
			}

			// define step
			int integralAccuracy = sessionProfile.IntegralAccuracy;
			// Step h = (b - a) / n. The initial point a - h/2 makes t + i·h, for i = 1..n, the
			// midpoint of each subinterval.
			step = be_topLimit.Sub(be_bottomLimit).Div(new TDouble(integralAccuracy));

			//compute initial point
			initialPoint = be_bottomLimit.Sub(step.Div(new TDouble(2)));

			if (be_bottomLimit.HasUnits || be_topLimit.HasUnits)
				return (TNumber)NumericIntegration_TNumber(expression, variable, store, minus, integralAccuracy, be_bottomLimit, be_topLimit, step, initialPoint);

			return NumericIntegration_Double(expression, variable, store, minus, integralAccuracy, be_bottomLimit.ToDouble(), be_topLimit.ToDouble(), step.ToDouble(), initialPoint.ToDouble());
		}

		private static TNumber NumericIntegration_Double(Term[] expression, Term[] variable, Store store, Boolean minus, int n, double a, double b, double h, double t)
		{
			TNumber sumX, sumY;
			sumX = (TNumber)0.0;
			sumY = (TNumber)0.0;

			for (int i = 1; i < n; i++)
				sumX = sumX + PrimitiveToFunction(expression, variable[0], a + (i) * h, store);
			for (int i = 1; i <= n; i++)
				sumY = sumY + PrimitiveToFunction(expression, variable[0], t + i * h, store);
			// Evaluates h/3 · ((f(a) + f(b))/2 + Σ interior nodes + 2 · Σ midpoints), which equals
			// Simpson's h/6 · (f(a) + f(b) + 2 · Σ nodes + 4 · Σ midpoints). With n = 1 it reduces
			// to h/6 · (f(a) + 4 · f(mid) + f(b)).
			return ((TNumber)(minus ? -1 : 1) * ((((TNumber)(h / 3.0)) * (((PrimitiveToFunction(expression, variable[0], a, store) + PrimitiveToFunction(expression, variable[0], b, store)) / (TNumber)2.0) + sumX + (TNumber)2.0 * sumY))));
		}

		/// <summary>
		/// Computes the same Simpson sum as the double version, using BaseEntry operations so units
		/// carry through; negation is done by multiplying by -1.
		/// </summary>
		private static BaseEntry NumericIntegration_TNumber(Term[] expression, Term[] variable, Store store, Boolean minus, int n, BaseEntry a, BaseEntry b, BaseEntry h, BaseEntry t)
		{
			BaseEntry
				sumX = new TDouble(0.0),
				sumY = new TDouble(0.0);
			for (int i = 1; i < n; i++)
				sumX = sumX.Com(PrimitiveToFunction(expression, variable[0], a.Com(h.Mul(new TDouble(i))), store));
			for (int i = 1; i <= n; i++)
				sumY = sumY.Com(PrimitiveToFunction(expression, variable[0], t.Com(h.Mul(new TDouble(i))), store));
			
			var res=h.Div(new TDouble(3.0)).Mul(PrimitiveToFunction(expression, variable[0], a, store).Com(PrimitiveToFunction(expression, variable[0], b, store)).Div(new TDouble(2)).Com(sumX).Com(new TDouble(2).Mul(sumY)));
			if (minus)
				return res.Mul(new TDouble(-1));
			return res;
		}

		internal static TNumber NumericSolve(SessionProfile sessionProfile, Term[] expression, Term[] variable, Store store)
		{
			// The profile bounds are truncated to integers before the search.
			int start = (int)sessionProfile.SolveFromPoint;
			int end = (int)sessionProfile.SolveToPoint;
			return NumericSolve(sessionProfile, expression, variable, start, end, store);
		}

		internal static TNumber NumericSolve(SessionProfile sessionProfile, Term[] expression, Term[] variable, Term[] leftLimit, Term[] rightLimit, Store store)
		{
			double start = SMath.Math.Numeric.Expression.Calculate(leftLimit, (ActionContext)store).obj.ToDouble();
			double end = SMath.Math.Numeric.Expression.Calculate(rightLimit, (ActionContext)store).obj.ToDouble();

			return NumericSolve(sessionProfile, expression, variable, start, end, store);
		}

		private static TNumber NumericSolve(SessionProfile sessionProfile, Term[] expression, Term[] variable, double a, double b, Store store)
		{
			if ((variable.Length > 1) || MathMethods.IsNumber(variable[0].Text)) throw new GeneralException(Errors.ExpectedVariable);

			// The interval is always split into 200 steps. With a = -10 and b = 10, divisor is 10,
			// the step is 0.1 and 201 points are sampled.
			double divisor = 200 / (b - a);
			double count = (b - a) * divisor;

			int index;
			Boolean nextPositive = false;
			Boolean positive=false;
			Term equationalVariable = variable[0];

			var roots = new List<double>();
			double next;

			Boolean zeroDetected = false;

			// The last postfix term is the top-level operator. An equation is rewritten on a clone
			// as left minus right, and an inequality is rejected.
			string type = expression[expression.Length - 1].Text;
			if (type == "<" || type == ">" || type == "≤" || type == "≥" || type == "≠")
				throw new GeneralException(Errors.ExpectedEquation);

			Term[] terms = expression;
			if (type == "≡")
			{
				terms = new Term[expression.Length];
				for (int k = 0; k < terms.Length; k++)
				{
					terms[k] = expression[k].Clone();
				}
				terms[terms.Length - 1].Text = "-";
			}
			// The secant tolerance follows the displayed precision; 4 decimal places give 1e-4.
			double accuracy = Math.Pow(10, -sessionProfile.DecimalPlaces);

			for (int i = 0; i <= Math.Round(count); i++)
			{
				try
				{
					// Rounding to 14 digits removes drift from repeated division, so grid points
					// such as 0 are hit exactly.
					double c = Math.Round(a + i / divisor, 14);
					next = PrimitiveToFunction(terms, equationalVariable, c, store).obj.ToDouble();
					nextPositive = next >= 0;
					if (!zeroDetected)
					{
						// An exact zero is recorded, and the next sample skips the sign-change
						// test so the same root is not found again from the neighbouring step.
						if (next == 0)
						{
							roots.Add(c);
							zeroDetected = true;
							continue;
						}

						// A sign change brackets a root in the previous step. Secant iteration
						// starts from its two ends with the right end held fixed, for at most 100
						// rounds or until the move is below the accuracy.
						if (i > 0 && ((nextPositive ^ positive)))//sign change, the root is located between the previous point and this point
						{
							double stepEnd = c;
							double stepStart = stepEnd - 1 / divisor;
							double root = 0;
							for (int j = 0; j < 100; j++)
							{
								root = stepStart;
								double temp = PrimitiveToFunction(terms, equationalVariable, stepStart, store).obj.ToDouble();
								stepStart = stepStart - (stepEnd - stepStart) * temp / (PrimitiveToFunction(terms, equationalVariable, stepEnd, store).obj.ToDouble() - temp); // secant iteration

								if (double.IsNaN(stepStart) || Math.Abs(stepStart - root) < accuracy)
								{
									break;
								}
							}

							// A NaN, or a start point that never moved, counts as failure, and
							// that bracket is dropped.
							if (double.IsNaN(stepStart) || stepStart == stepEnd - 1 / divisor) // iteration fails to converge
								continue;

							// extraneous roots are removed
							Boolean addNew = true;
							// Only exactly equal roots are dropped, and roots outside [a, b] are
							// rejected.
							for (int l = 0; l < roots.Count; l++)
								if (roots[l] == stepStart) { addNew = false; break; }

							if (addNew && (stepStart >= a) && (stepStart <= b))
								roots.Add(stepStart);
						}
					}
					zeroDetected = false;

					positive = nextPositive;
				}
				catch (InterruptCalculationException)
				{
					throw;
				}
				catch (NotDefinedException)
				{
					throw;
				}
				catch (Exception)
				{
					positive = nextPositive;
				}
			}
			// No root raises an error. One root returns a number, and several return a column
			// matrix in the order found.
			if (roots.Count == 0) throw new GeneralException(Errors.ComputingIsNotPossible);
			if (roots.Count == 1) return (TNumber)roots[0];

			TNumber[,] result = new TNumber[roots.Count, 1];
			for (index = 0; index < roots.Count; index++)
			{
				result[index, 0] = (TNumber)roots[index];
			}
			return (TNumber)new TMatrix(result);
		}

		#endregion

		#region Special Functions

		/** Approximation to the Gamma function by Stirling's series;
		    arguments below 12 are shifted up and divided back.
		    */
		internal static TNumber GammaFunction(Term[] value, Store store)
		{
			// The real part must be positive. The shift lifts Re(x) into [12, 13). Example: 3.5
			// moves by 9 to 12.5, and the loop then subtracts ln 3.5, ln 4.5, up to ln 11.5, since
			// Γ(12.5) = Γ(3.5) · 3.5 · 4.5 · … · 11.5. The result is e raised to the log sum.
			TNumber tnx = SMath.Math.Numeric.Expression.Calculate(value, (ActionContext)store, EmptyOptions);
			if (!(tnx.Re() > (TNumber)0)) throw new GeneralException(Errors.Expected0orPositiveNumber);
			TNumber x = tnx;
			if (x.Re() < 12.0)
			{
				x += (TNumber)12.0 - x.Re().Trunc();
			}

			TNumber sum = (TNumber)Math.Log(Math.Pow(2 * Math.PI, 0.5)) + (x - (TNumber)0.5) * x.Ln() - x + (TNumber)1.0 / ((TNumber)12 * x);

			for ( ; tnx.Re() < 12.0; tnx += (TNumber)1.0)
				sum -= tnx.Ln();

			return (TNumber)new TDouble(Math.E).Pow(sum.obj);
		}

		#endregion

		#region Calculus

		internal static Term[] Differentiate(Term[][] args, Store store)
		{
			MItem variable = Converter.ToMItem(args[1]);

			// Accepts a plain non-numeric operand, or an El function of two items whose first item
			// is a non-numeric operand.
			if (( variable.Type != TermType.Operand || MathMethods.IsNumber(variable.Text) ) && (variable.Type != TermType.Function || variable.Text != Functions.El || variable.Items.Length != 2 || variable[0].Type != TermType.Operand || MathMethods.IsNumber(variable[0].Text))) throw new GeneralException(Errors.ExpectedVariable);

			int num = 1;
			// An optional third argument gives the order. It must be a non-negative integer, and
			// order 0 returns the expression unchanged.
			if (args.Length == 3)
			{
				double dn = SMath.Math.Numeric.Expression.Calculate(args[2], (ActionContext)store).obj.ToDouble();
				if (dn < 0 || dn != (int)dn) throw new GeneralException(Errors.ExpectedIntegerPositiveValue);
				num = (int)dn;
			}
			MItem buffer = Converter.ToMItem(args[0]);
			while (num-- > 0)
			{
				buffer = SMath.Math.Symbolic.Expression.DifferentiateEx(buffer, variable, (ActionContext)store);
				WorkingThread.Verify(true);
			}
			return buffer.ToTerms();
		}

		/// <summary>
		/// A single shared instance that sets IgnoreZeroPowerZeroException, passed to the
		/// evaluations in this class that take options.
		/// </summary>
		internal static CalculationOptions EmptyOptions = new CalculationOptions() { IgnoreZeroPowerZeroException = true };

		#endregion


	}
}
