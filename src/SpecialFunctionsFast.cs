/*
 * Adds control-flow, matrix, aggregation, unit and text functions, plus the & and | operators, to
 * the SMath evaluator. GetTermsHandled advertises the signatures, and TryEvaluateExpression sends
 * function terms to HandleFunction and operator terms to HandleOperator. Both of those match on
 * name and argument count, and they return false to decline a term. Many branches change a flag on
 * the shared Store (Optimization, SkipClearOnError, IsUnderVectorization, IsDefProcessing) and put
 * it back in a finally block. The loop helpers bind their loop variable in the same store and call
 * WorkingThread.Verify with checkAbort on each pass. A matrix is read as a mat entry whose last
 * two items are the row and column counts, with its elements stored row by row before them.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;

namespace SpecialFunctions
{
	public class SpecialFunctionsFast : IPluginLowLevelEvaluationFast, IPluginHandleEvaluation, IPlugin, IDisposable
	{
		/// <summary>
		/// Returns the signatures this plugin answers for. The for, range, sum and num2str names
		/// each appear twice with different argument lists, and HandleFunction chooses the branch
		/// by ArgsCount. A new overload therefore needs both an entry here and a matching branch
		/// there.
		/// </summary>
		public TermInfo[] GetTermsHandled(SessionProfile sessionProfile)
		{
			// The declared array size must equal the number of initializers, 27 here, so adding or
			// removing an entry also means changing this number.
			return new TermInfo[27]
			{
				new TermInfo("&", TermType.Operator, string.Empty, FunctionSections.Null, true, new ArgumentInfo[2]
				{
					new ArgumentInfo(ArgumentSections.Expression),
					new ArgumentInfo(ArgumentSections.Expression)
				}),
				new TermInfo("|", TermType.Operator, string.Empty, FunctionSections.Null, true, new ArgumentInfo[2]
				{
					new ArgumentInfo(ArgumentSections.Expression),
					new ArgumentInfo(ArgumentSections.Expression)
				}),
				new TermInfo(Functions.For, TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[117], FunctionSections.SpecialFunctions, true, new ArgumentInfo[3]
				{
					new ArgumentInfo(ArgumentSections.VeryvarableList),
					new ArgumentInfo(ArgumentSections.Vector),
					new ArgumentInfo(ArgumentSections.Vector)
				})
				{
					IsUndefinedArgumentsSupported = true
				},
				new TermInfo(Functions.For, TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[71], FunctionSections.SpecialFunctions, true, new ArgumentInfo[4]
				{
					new ArgumentInfo(ArgumentSections.VeryvarableList, isMandatory: true),
					new ArgumentInfo(ArgumentSections.VarableList, isMandatory: true),
					new ArgumentInfo(ArgumentSections.Vector, isMandatory: true),
					new ArgumentInfo(ArgumentSections.Vector, isMandatory: true)
				}),
				new TermInfo(Functions.While, TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[73], FunctionSections.SpecialFunctions, true, new ArgumentInfo[2]
				{
					new ArgumentInfo(ArgumentSections.VarableList),
					new ArgumentInfo(ArgumentSections.Vector)
				}),
				new TermInfo(Functions.Line, TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[74], FunctionSections.SpecialFunctions, true, new Term[4]
				{
					new Term("#", TermType.Operand, 0),
					new Term("#", TermType.Operand, 0),
					new Term("2", TermType.Operand, 0),
					new Term("1", TermType.Operand, 0)
				}, new ArgumentInfo[0])
				{
					// The line template supplies two placeholders followed by the operands 2 and
					// 1. HandleFunction's line branch evaluates every argument except those last
					// two.
					IsUndefinedArgumentsSupported = true
				},
				new TermInfo(Functions.If, TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[68], FunctionSections.SpecialFunctions, true, new Term[3]
				{
					new Term("#", TermType.Operand, 0),
					new Term("#", TermType.Operand, 0),
					new Term("#", TermType.Operand, 0)
				}, new ArgumentInfo[0])
				{
					// The if template has three placeholders: condition, value and else.
					// HandleFunction also accepts longer chains of condition/value pairs.
					IsUndefinedArgumentsSupported = true
				},
				new TermInfo("try", TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[129], FunctionSections.SpecialFunctions, true, new ArgumentInfo[2]
				{
					new ArgumentInfo(ArgumentSections.Expression),
					new ArgumentInfo(ArgumentSections.Expression)
				}),
				new TermInfo("vectorize", TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[125], FunctionSections.MathCommon, true, true, new ArgumentInfo[1]
				{
					new ArgumentInfo(ArgumentSections.Vector)
				}),
				new TermInfo(Functions.Length, TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[67], FunctionSections.MathCommon, true, new ArgumentInfo[1]
				{
					new ArgumentInfo(ArgumentSections.Matrix)
				}),
				new TermInfo(Functions.Rows, TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[49], FunctionSections.MathCommon, true, new ArgumentInfo[1]
				{
					new ArgumentInfo(ArgumentSections.Matrix)
				}),
				new TermInfo(Functions.Cols, TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[50], FunctionSections.MathCommon, true, new ArgumentInfo[1]
				{
					new ArgumentInfo(ArgumentSections.Matrix)
				}),
				new TermInfo(Functions.Row, TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[46], FunctionSections.MathCommon, true, new ArgumentInfo[2]
				{
					new ArgumentInfo(ArgumentSections.Matrix),
					new ArgumentInfo(ArgumentSections.Real)
				})
				{
					IsUndefinedArgumentsSupported = false
				},
				new TermInfo(Functions.Col, TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[47], FunctionSections.MathCommon, true, new ArgumentInfo[2]
				{
					new ArgumentInfo(ArgumentSections.Matrix),
					new ArgumentInfo(ArgumentSections.Real)
				})
				{
					IsUndefinedArgumentsSupported = false
				},
				new TermInfo("transpose", TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[35], FunctionSections.MathCommon, true, new ArgumentInfo[1]
				{
					new ArgumentInfo(ArgumentSections.Matrix, isMandatory: true)
				}),
				new TermInfo(Functions.Range, TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[80], FunctionSections.Null, true, true, new ArgumentInfo[2]
				{
					new ArgumentInfo(ArgumentSections.Real),
					new ArgumentInfo(ArgumentSections.Real)
				}),
				new TermInfo(Functions.Range, TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[118], FunctionSections.Null, true, true, new ArgumentInfo[3]
				{
					new ArgumentInfo(ArgumentSections.Real),
					new ArgumentInfo(ArgumentSections.Real),
					new ArgumentInfo(ArgumentSections.Real)
				}),
				new TermInfo(Functions.Sum, TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[121], FunctionSections.Null, true, new ArgumentInfo[1]
				{
					new ArgumentInfo(ArgumentSections.Matrix)
				}),
				new TermInfo(Functions.Sum, TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[53], FunctionSections.Null, true, new ArgumentInfo[4]
				{
					new ArgumentInfo(ArgumentSections.Vector, isMandatory: true),
					new ArgumentInfo(ArgumentSections.VeryvarableList, isMandatory: true),
					new ArgumentInfo(ArgumentSections.Real),
					new ArgumentInfo(ArgumentSections.Real)
				})
				{
					IsUndefinedArgumentsSupported = true
				},
				new TermInfo(Functions.Product, TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[54], FunctionSections.Null, true, new ArgumentInfo[4]
				{
					new ArgumentInfo(ArgumentSections.Vector),
					new ArgumentInfo(ArgumentSections.VeryvarableList),
					new ArgumentInfo(ArgumentSections.Real),
					new ArgumentInfo(ArgumentSections.Real)
				})
				{
					IsUndefinedArgumentsSupported = false
				},
				new TermInfo("UnitsOf", TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[126], FunctionSections.Null, true, new ArgumentInfo[1]
				{
					new ArgumentInfo(ArgumentSections.Expression)
				}),
				new TermInfo("appVersion", TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[128], FunctionSections.Null, true, new ArgumentInfo[1]
				{
					new ArgumentInfo(ArgumentSections.Expression)
				}),
				new TermInfo(Functions.Eval, TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[86], FunctionSections.Null, true, new ArgumentInfo[1]
				{
					new ArgumentInfo(ArgumentSections.Vector, isMandatory: true)
				}),
				new TermInfo("Clear", TermType.Function, (sessionProfile.CurrentLanguage.Abbr == "RUS") ? "Очищает все переменные и функции, кроме начальных." : "Clear all variables and functions except the initial ones.", FunctionSections.SpecialFunctions, true, new ArgumentInfo[0]),
				new TermInfo("Sleep", TermType.Function, (sessionProfile.CurrentLanguage.Abbr == "RUS") ? "Приостанавливает текущий поток на указанное время, указанное в миллисекундах." : "Suspends the current thread for the specified amount of time specified in milliseconds.", FunctionSections.SpecialFunctions, true, new ArgumentInfo[1]
				{
					new ArgumentInfo(ArgumentSections.Real)
				}),
				new TermInfo("num2str", TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[98], FunctionSections.Text, true, new ArgumentInfo[1]
				{
					new ArgumentInfo(ArgumentSections.Vector)
				})
				{
					IsUndefinedArgumentsSupported = false
				},
				new TermInfo("num2str", TermType.Function, sessionProfile.CurrentLanguage.StringsFunctionsDescription[98], FunctionSections.Text, true, new ArgumentInfo[2]
				{
					new ArgumentInfo(ArgumentSections.Vector),
					new ArgumentInfo(ArgumentSections.Text)
				})
				{
					IsUndefinedArgumentsSupported = false
				}
			};
		}

		/// <inheritdoc />
		public void Initialize()
		{
		}

		/// <summary>
		/// Returns true when this plugin handled the term. The for and while forms report success
		/// with a null result, as does an if chain where no branch applies. Terms that are neither
		/// functions nor operators are declined.
		/// </summary>
		public bool TryEvaluateExpression(Entry value, Store context, out Entry result)
		{
			result = null;
			if (value.Type == TermType.Function)
			{
				return HandleFunction(value, context, ref result);
			}
			if (value.Type == TermType.Operator)
			{
				return HandleOperator(value, context, ref result);
			}
			return false;
		}

		/// <summary>
		/// Evaluates &amp; and | as logical operators over numeric operands and yields the operand
		/// 1 or 0. It returns false for any other operator text, and also when an operand fails to
		/// evaluate.
		/// </summary>
		public bool HandleOperator(Entry value, Store context, ref Entry result)
		{
			if (value.Text == "&")
			{
				// Saves the caller's optimization mode so that the finally block restores it after
				// an early return, a result or an exception.
				OptimizationType optimization = context.Optimization;
				try
				{
					context.Optimization = OptimizationType.NumericCalculation;
					// Short-circuits: the first operand equal to 0 decides the result and later
					// operands are not evaluated. For example, 0 & x yields 0 even when x is
					// undefined.
					foreach (Entry item in value.Items)
					{
						if (Computation.NumericCalculation(item, context) == 0.0)
						{
							result = new Entry("0");
							return true;
						}
					}
					result = new Entry("1");
					return true;
				}
				catch
				{
					// Any evaluation error declines the operator instead of raising it, and
					// HandleOperator reports the term as not handled.
					return false;
				}
				finally
				{
					context.Optimization = optimization;
				}
			}
			if (value.Text == "|")
			{
				OptimizationType optimization = context.Optimization;
				try
				{
					context.Optimization = OptimizationType.NumericCalculation;
					foreach (Entry item in value.Items)
					{
						// Any nonzero operand, not only 1, makes the result 1 and stops evaluation
						// of the remaining operands.
						if (Computation.NumericCalculation(item, context) != 0.0)
						{
							result = new Entry("1");
							return true;
						}
					}
					result = new Entry("0");
					return true;
				}
				catch
				{
					return false;
				}
				finally
				{
					context.Optimization = optimization;
				}
			}
			return false;
		}

		/// <summary>
		/// Each branch checks both the function name and the argument count. A name whose count
		/// matches no branch falls through to the final return false, as does a matrix helper whose
		/// argument is not a mat or whose evaluation throws.
		/// </summary>
		public bool HandleFunction(Entry value, Store context, ref Entry result)
		{
			if (value.Text == Functions.For && value.ArgsCount == 3)
			{
				ForIteration(value.Items[0], value.Items[1], value.Items[2], context);
				result = null;
				return true;
			}
			if (value.Text == Functions.For && value.ArgsCount == 4)
			{
				ForIteration(value.Items[0], value.Items[1], value.Items[2], value.Items[3], context);
				result = null;
				return true;
			}
			if (value.Text == Functions.While && value.ArgsCount == 2)
			{
				WhileIteration(value.Items[0], value.Items[1], context);
				result = null;
				return true;
			}
			if (value.Text == Functions.Line && value.ArgsCount >= 3)
			{
				// Evaluates the arguments in order except the last two and keeps only the last
				// result. With the arguments a, b, 2, 1 it evaluates a, then b, and returns b's
				// value.
				for (int i = 0; i < value.ArgsCount - 2; i++)
				{
					result = Computation.Preprocessing(value.Items[i], context);
				}
				return true;
			}
			if (value.Text == Functions.If && value.ArgsCount > 1)
			{
				OptimizationType optimization = context.Optimization;
				try
				{
					context.Optimization = OptimizationType.NumericCalculation;
					// Arguments come in condition/value pairs, optionally followed by a final
					// else. Each condition must evaluate to exactly 1 or 0, and any other value
					// throws NumberRequired. With c1, v1, c2, v2, e and both conditions 0, j=0
					// continues because 4 != 2, and j=2 selects Items[4]. With an even count and
					// no true condition, the loop ends and true is returned with a null result.
					for (int j = 0; j < value.ArgsCount; j += 2)
					{
						TNumber tNumber = Computation.NumericCalculation(value.Items[j], context);
						if (tNumber == 1.0)
						{
							result = value.Items[j + 1];
						}
						else
						{
							if (tNumber != 0.0)
							{
								throw new GeneralException(Errors.NumberRequired);
							}
							if (value.ArgsCount - 1 != j + 2)
							{
								continue;
							}
							result = value.Items[j + 2];
						}
						// Only the selected branch is preprocessed. The other values are never
						// evaluated.
						result = Computation.Preprocessing(result, context);
						return true;
					}
					return true;
				}
				finally
				{
					context.Optimization = optimization;
				}
			}
			if (value.Text == "try" && value.ArgsCount == 2)
			{
				// SkipClearOnError is forced on while the guarded expression runs. The finally
				// block restores it, including after the fallback has been evaluated.
				bool skipClearOnError = context.SkipClearOnError;
				context.SkipClearOnError = true;
				try
				{
					// The guarded expression is evaluated in the caller's current mode, so
					// wrapping it in try does not change numeric or symbolic behaviour.
					if (context.Optimization == OptimizationType.NumericCalculation)
					{
						result = Entry.Create(Computation.NumericCalculation(value.Items[0], context).obj.ToTerms());
					}
					else if (context.Optimization == OptimizationType.SymbolicCalculation)
					{
						result = Computation.SymbolicCalculation(value.Items[0], context).ToEntry();
					}
					else
					{
						result = Computation.Preprocessing(value.Items[0], context);
					}
					return true;
				}
				catch (Exception ex)
				{
					// Before the fallback runs, the error text is stored as a quoted, encoded
					// string in the first built-in special variable, where the fallback expression
					// can read it. An exception raised while evaluating the fallback is not caught
					// here.
					string text = (ex is GeneralException generalException) ? generalException.GetErrorText(context.SessionProfile) : ex.Message;
					context.AddDefinition(context.SessionProfile.BuiltInSpecialVariables[0].Name, new Entry("\"" + TermsConverter.EncodeText(text) + "\""));
					result = Computation.Preprocessing(value.Items[1], context);
					return true;
				}
				finally
				{
					context.SkipClearOnError = skipClearOnError;
				}
			}
			if (value.Text == "vectorize" && value.ArgsCount == 1)
			{
				// Preprocesses the argument with IsUnderVectorization set and then splits it
				// element-wise across any matrix operands. The previous flag value is restored in
				// finally.
				bool isUnderVectorization = context.IsUnderVectorization;
				Entry entry;
				try
				{
					context.IsUnderVectorization = true;
					entry = Computation.Preprocessing(value.Items[0], context);
					if (entry != null && entry.Items.Length != 0)
					{
						int rows = 0;
						int cols = 0;
						List<Entry> list = new List<Entry>();
						Entry[] items = entry.Items;
						foreach (Entry operand in items)
						{
							Entry item;
							// A mat or sys entry with more than two items counts as matrix data
							// and is kept as it is. Any other operator or function operand is
							// vectorized recursively by wrapping it in a new call of this same
							// function. The exception is el with more than two arguments, which is
							// resolved directly to the indexed element.
							bool isMatrix = operand.Type == TermType.Function && (operand.Text == Functions.Mat || operand.Text == Functions.Sys) && operand.Items.Length > 2;
							if (!isMatrix && (operand.Type == TermType.Operator || operand.Type == TermType.Function))
							{
								if (operand.Text == Functions.El && operand.Type == TermType.Function && operand.ArgsCount > 2)
								{
									Elements.TryGetElementByIndex(operand, context, out item);
								}
								else
								{
									item = Computation.Preprocessing(new Entry(value.Text, value.Type, operand), context);
								}
							}
							else
							{
								item = operand;
							}
							// Every matrix operand must match the dimensions of the first matrix
							// that has nonzero ones. A different row or column count throws
							// RowsColsMustBeSame.
							if (item.Type == TermType.Function && (item.Text == Functions.Mat || item.Text == Functions.Sys) && item.Items.Length > 2)
							{
								int itemRows = Convert.ToInt32(item.Items[item.Items.Length - 2].Text);
								int itemCols = Convert.ToInt32(item.Items[item.Items.Length - 1].Text);
								if (rows == 0 && itemRows > 0)
								{
									rows = itemRows;
								}
								else if (rows > 0 && rows != itemRows)
								{
									throw new GeneralException(Errors.RowsColsMustBeSame);
								}
								if (cols == 0 && itemCols > 0)
								{
									cols = itemCols;
								}
								else if (cols > 0 && cols != itemCols)
								{
									throw new GeneralException(Errors.RowsColsMustBeSame);
								}
							}
							list.Add(item);
						}
						// If no operand was a nonempty matrix, the preprocessed argument is
						// returned unchanged. Otherwise cell j applies the top-level operator or
						// function to element j of each matrix operand, reusing scalar operands
						// for every cell. For a+b with a = [1;2] and b = 3, rows=2, cols=1 and the
						// cells are 1+3 and 2+3.
						if (rows * cols > 0)
						{
							Entry[] cells = new Entry[rows * cols + 2];
							result = new Entry(Functions.Mat, TermType.Function, cells);
							cells[cells.Length - 2] = new Entry(rows.ToString());
							cells[cells.Length - 1] = new Entry(cols.ToString());
							for (int j = 0; j < cells.Length - 2; j++)
							{
								Entry[] cellItems = new Entry[entry.ArgsCount];
								cells[j] = new Entry(entry.Text, entry.Type, cellItems);
								for (int k = 0; k < list.Count; k++)
								{
									Entry operand = list[k];
									if (operand.Type == TermType.Function && (operand.Text == Functions.Mat || operand.Text == Functions.Sys) && operand.Items.Length > 2)
									{
										cellItems[k] = operand.Items[j];
									}
									else
									{
										cellItems[k] = operand;
									}
								}
							}
						}
						else
						{
							result = entry;
						}
					}
					else
					{
						result = entry;
					}
				}
				finally
				{
					context.IsUnderVectorization = isUnderVectorization;
				}
				// Each item of the result, including the two dimension items of a built matrix, is
				// preprocessed once more after IsUnderVectorization has been restored. This is
				// where the per-cell expressions get evaluated.
				Entry evaluated = new Entry(result.Text, result.Type, new Entry[result.Items.Length]);
				for (int l = 0; l < result.Items.Length; l++)
				{
					evaluated.Items[l] = Computation.Preprocessing(result.Items[l], context);
				}
				result = evaluated;
				return true;
			}
			if (value.Text == Functions.Length && value.ArgsCount == 1)
			{
				try
				{
					Entry matrix = Computation.Preprocessing(value.Items[0], context);
					// Only mat entries are measured, and anything else falls through to return
					// false. The length is rows times cols, for example 6 for a 2x3 matrix.
					if (matrix.Type == TermType.Function && matrix.Text == Functions.Mat && matrix.ArgsCount >= 3)
					{
						result = new Entry(Convert.ToString(Convert.ToInt32(matrix.Items[matrix.Items.Length - 1].Text) * Convert.ToInt32(matrix.Items[matrix.Items.Length - 2].Text)));
						return true;
					}
				}
				catch
				{
				}
			}
			else if (value.Text == Functions.Rows && value.ArgsCount == 1)
			{
				try
				{
					Entry matrix = Computation.Preprocessing(value.Items[0], context);
					if (matrix.Type == TermType.Function && matrix.Text == Functions.Mat && matrix.ArgsCount >= 3)
					{
						// The row count is the second-to-last item and the column count is the
						// last item.
						result = matrix.Items[matrix.Items.Length - 2];
						return true;
					}
				}
				catch
				{
				}
			}
			else if (value.Text == Functions.Cols && value.ArgsCount == 1)
			{
				try
				{
					Entry matrix = Computation.Preprocessing(value.Items[0], context);
					if (matrix.Type == TermType.Function && matrix.Text == Functions.Mat && matrix.ArgsCount >= 3)
					{
						result = matrix.Items[matrix.Items.Length - 1];
						return true;
					}
				}
				catch
				{
				}
			}
			else if (value.Text == Functions.Row && value.ArgsCount == 2)
			{
				try
				{
					Entry matrix = Computation.Preprocessing(value.Items[0], context);
					if (matrix.Type == TermType.Function && matrix.Text == Functions.Mat && matrix.ArgsCount >= 3)
					{
						// The row index is 1-based, so row(M, 2) reads the zero-based row 1. An
						// index outside 0..rows-1 throws NumberRequired, which the catch below
						// turns into a decline.
						int row = Computation.NumericCalculation(value.Items[1], context).ToInt32() - 1;
						int rows = Convert.ToInt32(matrix.Items[matrix.Items.Length - 2].Text);
						int cols = Convert.ToInt32(matrix.Items[matrix.Items.Length - 1].Text);
						if (rows <= row || row < 0)
						{
							throw new GeneralException(Errors.NumberRequired);
						}
						Entry[] items = new Entry[cols + 2];
						Entry rowMatrix = new Entry(Functions.Mat, TermType.Function, items);
						items[items.Length - 2] = new Entry("1");
						items[items.Length - 1] = new Entry(cols.ToString());
						for (int m = 0; m < cols; m++)
						{
							// Elements are laid out row by row. For a 2x3 matrix, zero-based row 1
							// takes items 3, 4 and 5 into a 1x3 mat.
							items[m] = matrix.Items[m + row * cols];
						}
						result = rowMatrix;
						return true;
					}
				}
				catch
				{
				}
			}
			else if (value.Text == Functions.Col && value.ArgsCount == 2)
			{
				try
				{
					Entry matrix = Computation.Preprocessing(value.Items[0], context);
					if (matrix.Type == TermType.Function && matrix.Text == Functions.Mat && matrix.ArgsCount >= 3)
					{
						int col = Computation.NumericCalculation(value.Items[1], context).ToInt32() - 1;
						int rows = Convert.ToInt32(matrix.Items[matrix.Items.Length - 2].Text);
						int cols = Convert.ToInt32(matrix.Items[matrix.Items.Length - 1].Text);
						if (cols <= col || col < 0)
						{
							throw new GeneralException(Errors.NumberRequired);
						}
						Entry[] items = new Entry[rows + 2];
						Entry colMatrix = new Entry(Functions.Mat, TermType.Function, items);
						items[items.Length - 2] = new Entry(rows.ToString());
						items[items.Length - 1] = new Entry("1");
						for (int n = 0; n < rows; n++)
						{
							// A column is read with stride cols. Column 3 of a 2x3 matrix (col =
							// 2) takes items 2 and 5 into a 2x1 mat.
							items[n] = matrix.Items[col + n * cols];
						}
						result = colMatrix;
						return true;
					}
				}
				catch
				{
				}
			}
			else
			{
				if (value.Text == "transpose" && value.ArgsCount == 1)
				{
					try
					{
						Entry argument = Computation.Preprocessing(value.Items[0], context);
						// The argument is preprocessed first, then a transpose term wrapping it is
						// simplified symbolically. Any failure declines the call.
						result = SMath.Math.Symbolic.Expression.SimplifyEx(new Entry(value.Text, value.Type, argument), context).ToEntry();
						return true;
					}
					catch
					{
						return false;
					}
				}
				if (value.Text == Functions.Range && value.ArgsCount == 2)
				{
					OptimizationType optimization = context.Optimization;
					try
					{
						// The range arguments are always computed in numeric mode, whatever the
						// caller's mode is, and the caller's mode is restored afterwards.
						context.Optimization = OptimizationType.NumericCalculation;
						result = Range(value.Items[0], value.Items[1], null, context);
						return true;
					}
					finally
					{
						context.Optimization = optimization;
					}
				}
				if (value.Text == Functions.Range && value.ArgsCount == 3)
				{
					OptimizationType optimization = context.Optimization;
					try
					{
						context.Optimization = OptimizationType.NumericCalculation;
						result = Range(value.Items[0], value.Items[1], value.Items[2], context);
						return true;
					}
					finally
					{
						context.Optimization = optimization;
					}
				}
				if (value.Text == Functions.Sum && value.ArgsCount == 1)
				{
					// Folds the elements of one matrix argument with +, returning a number when
					// possible and a symbolic sum otherwise.
					result = ForIterationFunc(value.Items[0], new Term("+", TermType.Operator, 2), context);
					return true;
				}
				if (value.Text == Functions.Sum && value.ArgsCount == 4)
				{
					// toReturn is false when the summation loop failed, so the call is declined
					// rather than answered with a null result.
					result = ForIterationFunc4(value, new Term("+", TermType.Operator, 2), context, out var toReturn);
					return toReturn;
				}
				if (value.Text == Functions.Product && value.ArgsCount == 4)
				{
					result = ForIterationFunc4(value, new Term("*", TermType.Operator, 2), context, out var toReturn2);
					return toReturn2;
				}
				if (value.Text == "UnitsOf" && value.ArgsCount == 1)
				{
					try
					{
						// The operand is evaluated symbolically before its units are extracted.
						// The sign of the result is cleared so that a negative quantity gives the
						// same units as a positive one.
						MItem mItem = Computation.SymbolicCalculation(value.Items[0], context);
						mItem = UnitsOf(mItem, context);
						mItem.Negative = false;
						result = mItem.ToEntry();
						return true;
					}
					catch
					{
						return false;
					}
				}
				if (value.Text == "appVersion" && value.ArgsCount == 1)
				{
					// The argument is truncated to an integer. A non-negative n formats the first
					// n fields of GlobalProfile.Info.Version, and a negative n formats -n fields
					// of context.GeneratorVersion. Either result is wrapped in double quotes as a
					// text value.
					int fields = (int)Computation.NumericCalculation(value.Items[0], context).obj.ToDouble();
					if (fields < 0)
					{
						result = new Entry(string.Format("{0}{1}{0}", "\"", context.GeneratorVersion.ToString(-fields)));
					}
					else
					{
						result = new Entry(string.Format("{0}{1}{0}", "\"", GlobalProfile.Info.Version.ToString(fields)));
					}
					return true;
				}
				if (value.Text == Functions.Eval && value.ArgsCount == 1)
				{
					OptimizationType optimization = context.Optimization;
					// Preprocessing runs in numeric mode with IsDefProcessing off. Both flags are
					// restored before the numeric calculation below, which therefore runs with the
					// caller's flags.
					bool isDefProcessing = context.IsDefProcessing;
					Entry argument;
					try
					{
						context.Optimization = OptimizationType.NumericCalculation;
						context.IsDefProcessing = false;
						argument = Computation.Preprocessing(value.Items[0], context);
					}
					finally
					{
						context.Optimization = optimization;
						context.IsDefProcessing = isDefProcessing;
					}
					try
					{
						TNumber tNumber = SMath.Math.Numeric.Expression.Calculate(argument, context, Approximations.EmptyOptions);
						// The value is converted with 15 digits, a threshold of 15 and ToEven
						// rounding. If a name is still undefined, eval is kept as an unevaluated
						// term around the preprocessed argument.
						result = Entry.Create(tNumber.obj.ToTerms(15, 15, context.FractionsTypeNumeric, false, false, MidpointRounding.ToEven));
					}
					catch (NotDefinedException)
					{
						result = new Entry(value.Text, value.Type, argument);
					}
					return true;
				}
				if (value.Text == "num2str")
				{
					if (value.ArgsCount == 1 || value.ArgsCount == 2)
					{
						bool symbolic = true;
						Entry argument = value.Items[0];
						if (value.ArgsCount == 2)
						{
							// The format must be a quoted n or N followed by digits, optionally e
							// with digits, and optionally a final z. For "N4e3z" four digits are
							// used, trimming is on (capital N), the exponential threshold is 3 and
							// trailing zeros are kept. Without e the session's threshold applies.
							// A format that does not match falls back to symbolic conversion.
							Match match = Regex.Match(value.Items[1].Text, "\"(?<ds>[nN])(?<dsn>[0-9]+)((?<et>[e])(?<etn>[0-9]+))?(?<tz>[z])?\"");
							symbolic = !match.Success;
							if (!symbolic)
							{
								int digitsCount = int.Parse(match.Groups["dsn"]?.Value);
								bool trim = match.Groups["ds"]?.Value == "N";
								int exponentialThreshold = ((match.Groups["et"]?.Value == "e") ? int.Parse(match.Groups["etn"]?.Value) : context.SessionProfile.ExponentialThreshold);
								bool trailingZeros = match.Groups["tz"]?.Value == "z";
								argument = Entry.Create(Computation.NumericCalculation(argument, context).obj.ToTerms(digitsCount, exponentialThreshold, context.FractionsTypeNumeric, trailingZeros, trim, context.SessionProfile.RoundingMode));
							}
						}
						if (symbolic)
						{
							argument = Computation.SymbolicCalculation(argument, context).ToEntry();
						}
						// A result that is already a quoted text operand is returned as it is, so
						// num2str of a string is not quoted twice.
						if (argument.Type == TermType.Operand && argument.Text.StartsWith("\"") && argument.Text.EndsWith("\""))
						{
							result = argument;
						}
						else
						{
							result = new Entry(new Term("\"" + TermsConverter.EncodeText(argument.ToString()) + "\"", TermType.Operand, 0));
						}
						return true;
					}
				}
				// Clear is registered without arguments. Any arguments actually supplied are each
				// passed to context.Clear, and the call yields 1 afterwards.
				if (value.Text == "Clear")
				{
					foreach (Entry item in value.Items)
					{
						context.Clear(item);
					}
					result = new Entry("1");
					return true;
				}
				if (value.Text == "Sleep")
				{
					// The millisecond count is truncated to int and blocks the evaluating thread.
					// The result is 1.
					Thread.Sleep((int)Computation.NumericCalculation(value.Items[0], context).obj.ToDouble());
					result = new Entry("1");
					return true;
				}
			}
			// Reached for unknown names, unsupported argument counts, and matrix helpers that
			// found no mat or whose evaluation threw.
			return false;
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// Recursively rebuilds an expression so that only its unit-bearing parts remain. An
		/// undefined item throws NotDefinedException, and a unitless subtree becomes 1.
		/// </summary>
		private static MItem UnitsOf(MItem item, Store context)
		{
			if (!context.IsDefined(item, checkArguments: true))
			{
				throw new NotDefinedException(item);
			}
			if (item.Type == TermType.Operand)
			{
				// Quoted text operands and operands starting with an apostrophe are kept. Every
				// other operand, such as a number, becomes the constant one, so 5*'m rebuilds as
				// 1*'m.
				if (item.Text.StartsWith("\"") || item.Text.StartsWith("'"))
				{
					return item;
				}
				return Constants.OneCopy;
			}
			MItem[] array = new MItem[item.ArgsCount];
			int num = item.ArgsCount;
			// A matrix's two dimension items and the exponent of ^ are copied unchanged, so only
			// the data elements and the base are searched for units.
			if (item.Type == TermType.Function && item.ArgsCount > 3 && (item.Text == Functions.Mat || item.Text == Functions.Sys))
			{
				num -= 2;
				array[num] = new MItem(item[num]);
				array[num + 1] = new MItem(item[num + 1]);
			}
			else if (item.Type == TermType.Operator && item.Text == "^")
			{
				num--;
				array[num] = new MItem(item[num]);
			}
			for (int i = 0; i < num; i++)
			{
				array[i] = UnitsOf(item[i], context);
				array[i].Negative = false;
			}
			MItem mItem = new MItem(array, item.Text, item.Value, item.Type, item.Negative, item.Inverse);
			// A subtree without units collapses to 1. A sum whose terms still carry units throws
			// WrongUnitsSystem.
			if (!mItem.ContainsUnits())
			{
				return Constants.OneCopy;
			}
			if (mItem.Type == TermType.Operator && mItem.Text == "+")
			{
				throw new MathException(Errors.WrongUnitsSystem, mItem);
			}
			return mItem;
		}

		/// <summary>
		/// Runs the body once per element of the evaluated collection, binding the loop variable in
		/// the store before each pass. The variable argument must be a plain name without
		/// arguments, otherwise NumberRequired is thrown.
		/// </summary>
		private static void ForIteration(Entry c0, Entry c1, Entry c2, Store store)
		{
			if (c0.ArgsCount > 0)
			{
				throw new GeneralException(Errors.NumberRequired);
			}
			MItem mItem = Computation.SymbolicCalculation(c1, store);
			MItem[] array;
			int count;
			if (mItem.Type != TermType.Function || mItem.Text != Functions.Mat)
			{
				array = new MItem[1] { mItem };
				count = array.Length;
			}
			else
			{
				array = mItem.Items;
				// For a mat, the last two items are its dimensions and are skipped. Any non-mat
				// value is iterated once as a single element.
				count = array.Length - 2;
			}
			string text = c0.GetVeryFirstLeast().Text;
			// The variable is defined with no value once, and then rebound through the returned
			// index on each pass.
			int num = store.AddDefinition(text, null);
			for (int i = 0; i < count; i++)
			{
				store.UpdateAt(num, array[i].ToEntry());
				try
				{
					Computation.Preprocessing(c2, store);
				}
				catch (Computation.RuleException ex)
				{
					if (ex.Message == "break")
					{
						break;
					}
				}
				// Checked once per pass so that a long loop can be aborted.
				WorkingThread.Verify(checkAbort: true);
			}
		}

		/// <summary>
		/// C-style loop in which c0 holds the variable and its start value, c1 the condition, c2
		/// the step and c3 the body.
		/// </summary>
		private static void ForIteration(Entry c0, Entry c1, Entry c2, Entry c3, Store store)
		{
			Entry entry = new Entry(c0.GetVeryFirstLeast());
			Entry value = new Entry(c0.Items[1]);
			// A failure while computing the start value or defining the variable is reported as
			// VariableRequired.
			try
			{
				TNumber tNumber = Computation.NumericCalculation(value, store);
				store.AddDefinition(entry.Text, Entry.Create(tNumber.obj.ToTerms()));
			}
			catch
			{
				throw new GeneralException(Errors.VariableRequired);
			}
			while (true)
			{
				bool flag;
				try
				{
					// The condition counts as true only when it equals exactly 1. If numeric
					// calculation throws, a symbolic comparison with One is tried, and an
					// exception from that escapes the loop.
					flag = Computation.NumericCalculation(c1, store) == 1.0;
				}
				catch
				{
					flag = Computation.SymbolicCalculation(c1, store) == Constants.One;
				}
				if (!flag)
				{
					break;
				}
				try
				{
					Computation.Preprocessing(c3, store);
				}
				catch (Computation.RuleException ex)
				{
					if (ex.Message == "break")
					{
						break;
					}
				}
				// The step runs after the body, and a break skips it.
				Computation.Preprocessing(c2, store);
				WorkingThread.Verify(checkAbort: true);
			}
		}

		/// <summary>
		/// Repeats the body while the condition equals 1, using the same numeric-then-symbolic test
		/// and break handling as the four-argument for.
		/// </summary>
		private static void WhileIteration(Entry c0, Entry c1, Store store)
		{
			while (true)
			{
				bool flag = false;
				try
				{
					flag = Computation.NumericCalculation(c0, store) == 1.0;
				}
				catch
				{
					flag = Computation.SymbolicCalculation(c0, store) == Constants.One;
				}
				if (!flag)
				{
					break;
				}
				try
				{
					Computation.Preprocessing(c1, store);
				}
				catch (Computation.RuleException ex)
				{
					if (ex.Message == "break")
					{
						break;
					}
				}
				WorkingThread.Verify(checkAbort: true);
			}
		}

		/// <summary>
		/// Builds a column vector from start to end. Without c2 the step is 1 or -1 and carries
		/// start's units. With c2, the value of c2 is the second element of the sequence.
		/// </summary>
		private static Entry Range(Entry c0, Entry c1, Entry c2, Store store)
		{
			TNumber start = Computation.NumericCalculation(c0, store);
			TNumber end = Computation.NumericCalculation(c1, store);
			Entry entry = ((c2 == null) ? null : Computation.Preprocessing(c2, store));
			double startValue = start.obj.ToDouble();
			double endValue = end.obj.ToDouble();
			if (double.IsNaN(startValue) || double.IsNaN(endValue))
			{
				throw new GeneralException(Errors.InputMustBeNumeric);
			}
			// With c2 present, the step is c2 minus start, rounded with Round(15.0). For range(1,
			// 2, 1.25), start is 1 and the step is 0.25.
			TNumber step = ((entry != null) ? (SMath.Math.Numeric.Expression.Calculate(entry, store) - start).Round(15.0) : ((TNumber)new TDouble((start < end) ? 1.0 : (-1.0))
			{
				Units = start.obj.Units
			}));
			// The step must point from start toward end, unless start equals end. For range(1, 3,
			// 0) the step is -1 and NumberRequired is thrown.
			if ((!(0.0 < step) || !(start < end)) && (!(0.0 > step) || !(start > end)) && !(start == end))
			{
				throw new GeneralException(Errors.NumberRequired);
			}
			// The count is truncated. range(1, 2.5) has step 1, count 2 and yields 1 and 2, while
			// range(1, 2, 1.25) yields five values.
			int count = (int)Math.Abs(((end - start) / step).obj.ToDouble()) + 1;
			List<Term> list = new List<Term>(count * 2 + 3);
			for (int i = 0; i < count; i++)
			{
				list.AddRange(start.obj.ToTerms());
				start += step;
			}
			// Postfix tail for a column vector: count rows, 1 column, and a mat term with count
			// elements plus the two dimensions.
			list.AddRange(new Term[3]
			{
				new Term(count.ToString(), TermType.Operand, 0),
				new Term("1", TermType.Operand, 0),
				new Term(Functions.Mat, TermType.Function, count + 2)
			});
			return Entry.Create(list);
		}

		/// <summary>
		/// Folds all elements of a matrix into one postfix chain of the given operator.
		/// </summary>
		private static Entry ForIterationFunc(Entry c0, IPrimitive funcOperator, Store store)
		{
			Term[] array = Computation.SymbolicCalculation(c0, store).ToTerms();
			if (array[array.Length - 1].Text != Functions.Mat || array[array.Length - 1].Type != TermType.Function || array[array.Length - 1].ArgsCount < 3)
			{
				throw new GeneralException(Errors.NumberRequired);
			}
			// Drops the trailing rows, cols and mat terms and appends one operator fewer than the
			// element count (ArgsCount-3). A 3x1 matrix e1 e2 e3 3 1 mat therefore becomes e1 e2
			// e3 + +.
			Term[] array2 = new Term[array.Length - 3 + array[array.Length - 1].ArgsCount - 4 + 1];
			for (int num = array.Length - 3 - 1; num >= 0; num--)
			{
				array2[num] = array[num];
				WorkingThread.Verify(checkAbort: true);
			}
			for (int i = array.Length - 3; i < array2.Length; i++)
			{
				array2[i] = new Term(funcOperator);
			}
			try
			{
				// If the postfix chain cannot be calculated numerically, the symbolic chain is
				// returned instead.
				return Entry.Create(SMath.Math.Numeric.Expression.Calculate(array2, store).obj.ToTerms());
			}
			catch
			{
			}
			return Entry.Create(array2);
		}

		/// <summary>
		/// Evaluates the body for each integer counter between the bounds and combines the values
		/// with + or *. It folds numerically while it can and otherwise builds a postfix chain of
		/// terms.
		/// </summary>
		private static Entry ForIterationFunc4(Entry value, Term funcOperator, Store context, out bool toReturn)
		{
			Entry item = value.Items[0];
			Entry entry = value.Items[1];
			Entry lowerBound = value.Items[2];
			Entry upperBound = value.Items[3];
			// The counter argument must be a single, non-placeholder operand that is neither text
			// nor a number.
			if (entry.Type != TermType.Operand)
			{
				throw new MathException(Errors.NumberRequired, entry);
			}
			if (MathMethods.IsTextOrNumber(entry))
			{
				throw new MathException(Errors.VarableRequired, entry);
			}
			if (entry.Text == "#")
			{
				throw new EmptyPlaceholderException(TermType.Operand);
			}
			Term[] array = entry.ToTermsList().ToArray();
			TNumber lowerNumber = Computation.NumericCalculation(lowerBound, context);
			TNumber upperNumber = Computation.NumericCalculation(upperBound, context);
			if (array.Length > 1)
			{
				throw new GeneralException(Errors.NumberRequired);
			}
			double lower = lowerNumber.obj.ToDouble();
			double upper = upperNumber.obj.ToDouble();
			// Both bounds must be whole numbers. Reversed bounds are swapped, so sum(f, i, 3, 1)
			// runs i = 1, 2, 3.
			if (upper != (int)upper || lower != (int)lower)
			{
				throw new GeneralException(Errors.VariableRequired);
			}
			if (upper < lower)
			{
				double swap = lower;
				lower = upper;
				upper = swap;
			}
			int count = (int)upper - (int)lower + 1;
			// The counter is appended as a definition without arguments and removed in finally,
			// including after a failure.
			int index = context.AppendDefinition(array[0].Text, new Term[0], null);
			List<Term> list = new List<Term>();
			TNumber total = null;
			bool flag = true;
			try
			{
				int iteration = 0;
				int counter = (int)lower;
				while (iteration < count)
				{
					context.UpdateAt(index, new Entry(counter.ToString()));
					Entry term = Computation.Preprocessing(item, context);
					// flag stays true while every term folds numerically. For sum(i^2, i, 1, 3),
					// total goes 1, 5, 14.
					if (flag)
					{
						try
						{
							TNumber number = SMath.Math.Numeric.Expression.Calculate(term, context, Approximations.EmptyOptions);
							if (iteration == 0)
							{
								total = number;
							}
							else if (funcOperator.Text == "+")
							{
								total += number;
							}
							else if (funcOperator.Text == "*")
							{
								total *= number;
							}
						}
						catch (Exception ex)
						{
							// An undefined name is rethrown during definition processing or in
							// numeric mode. The outer catch then turns it into a declined call.
							if (ex is NotDefinedException && (context.IsDefProcessing || context.Optimization == OptimizationType.NumericCalculation))
							{
								throw;
							}
							flag = false;
							// When numeric folding first fails, the total so far becomes the left
							// operand of the symbolic chain. If it failed on the very first value,
							// total is still null and the chain starts with term alone.
							if (total != null)
							{
								list.AddRange(total.obj.ToTerms());
							}
						}
					}
					if (!flag)
					{
						list.AddRange(term.ToTermsList());
						if (iteration > 0)
						{
							// Terms are built in postfix order, so the operator follows its second
							// operand. The first value (iteration == 0) has no left operand and so gets
							// no operator.
							list.Add(funcOperator);
						}
					}
					WorkingThread.Verify(checkAbort: true);
					iteration++;
					counter++;
				}
			}
			catch
			{
				// On any failure the counter's value is cleared, and the call returns null with
				// toReturn false.
				context.UpdateAt(index, null);
				toReturn = false;
				return null;
			}
			finally
			{
				context.RemoveAt(index);
			}
			toReturn = true;
			// Returns the numeric total if every term folded, or the postfix chain otherwise.
			if (flag)
			{
				return Entry.Create(total.obj.ToTerms());
			}
			return Entry.Create(list);
		}
	}
}
