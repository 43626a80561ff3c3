/*
 * Routes the host's calls of int, solve, Gamma, diff and Jacob to Approximations. Store.AddPlugin
 * records the seven signatures from GetTermsHandled once, at registration.
 * Computation.Preprocessing then offers this plug-in only calls whose name and type match one of
 * them, and it does so before it evaluates their arguments. TryEvaluateExpression picks the
 * Approximations method by name and argument count. Any exception thrown there passes through
 * Preprocessing to the caller.
 */
using System;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;

namespace SpecialFunctions
{
	/// <summary>
	/// Answers the host's calls for int, solve, Gamma, diff and Jacob through Approximations. The
	/// user's arguments are handed on unevaluated, as postfix terms.
	/// </summary>
	public class ApproximationsFast : IPluginLowLevelEvaluationFast, IPluginHandleEvaluation, IPlugin, IDisposable
	{
		/// <summary>
		/// solve and diff each appear twice, told apart only by argument count. PluginsFor matches
		/// on Text and Type alone and uses Any, so the plug-in is asked once per call. Counts not
		/// declared here, such as int with three arguments, still reach TryEvaluateExpression,
		/// which then declines.
		/// </summary>
		public TermInfo[] GetTermsHandled(SessionProfile sessionProfile)
		{
			return new TermInfo[7]
			{
				new TermInfo("int", TermType.Function, "Numeric integral of the expression over the variable from the lower to the upper limit.", FunctionSections.MathCommon, true, new ArgumentInfo[4]
				{
					new ArgumentInfo(ArgumentSections.Expression, isMandatory: true),
					new ArgumentInfo(ArgumentSections.VeryvarableList, isMandatory: true),
					new ArgumentInfo(ArgumentSections.Real, isMandatory: true),
					new ArgumentInfo(ArgumentSections.Real, isMandatory: true)
				}),
				new TermInfo("solve", TermType.Function, "Roots of the equation in the variable on the session's range.", FunctionSections.MathCommon, true, new ArgumentInfo[2]
				{
					new ArgumentInfo(ArgumentSections.Expression, isMandatory: true),
					new ArgumentInfo(ArgumentSections.VeryvarableList, isMandatory: true)
				}),
				new TermInfo("solve", TermType.Function, "Roots of the equation in the variable between the two limits.", FunctionSections.MathCommon, true, new ArgumentInfo[4]
				{
					new ArgumentInfo(ArgumentSections.Expression, isMandatory: true),
					new ArgumentInfo(ArgumentSections.VeryvarableList, isMandatory: true),
					new ArgumentInfo(ArgumentSections.Real, isMandatory: true),
					new ArgumentInfo(ArgumentSections.Real, isMandatory: true)
				}),
				new TermInfo("Gamma", TermType.Function, "Gamma function of a positive number.", FunctionSections.MathCommon, true, new ArgumentInfo[1]
				{
					new ArgumentInfo(ArgumentSections.Real, isMandatory: true)
				}),
				new TermInfo("diff", TermType.Function, "Derivative of the expression by the variable.", FunctionSections.MathCommon, true, new ArgumentInfo[2]
				{
					new ArgumentInfo(ArgumentSections.Expression, isMandatory: true),
					new ArgumentInfo(ArgumentSections.VeryvarableList, isMandatory: true)
				}),
				new TermInfo("diff", TermType.Function, "Derivative of the given order of the expression by the variable.", FunctionSections.MathCommon, true, new ArgumentInfo[3]
				{
					new ArgumentInfo(ArgumentSections.Expression, isMandatory: true),
					new ArgumentInfo(ArgumentSections.VeryvarableList, isMandatory: true),
					new ArgumentInfo(ArgumentSections.Real, isMandatory: true)
				}),
				new TermInfo("Jacob", TermType.Function, "Jacobian matrix of the equations by the variables.", FunctionSections.MathCommon, true, new ArgumentInfo[2]
				{
					new ArgumentInfo(ArgumentSections.Vector, isMandatory: true),
					new ArgumentInfo(ArgumentSections.Vector, isMandatory: true)
				})
			};
		}

		/// <inheritdoc />
		public void Initialize()
		{
		}

		public bool TryEvaluateExpression(Entry value, Store context, out Entry result)
		{
			// The out parameter must be set before any return false.
			result = null;
			// Operands and operators are declined, so the evaluator computes them itself.
			if (value.Type != TermType.Function)
			{
				return false;
			}
			// Each argument becomes the postfix terms of the user's unevaluated expression; for
			// int(x^2, x, 0, 1), args[0] holds x, 2, ^ and args[2] holds 0. This is done before
			// the name is checked, so even declined calls are converted.
			Term[][] args = new Term[value.ArgsCount][];
			for (int k = 0; k < value.ArgsCount; k++)
			{
				args[k] = value.Items[k].ToTerms();
			}
			if (value.Text == "int" && value.ArgsCount == 4)
			{
				// .obj unwraps the TNumber, and its ToTerms keeps full precision. Preprocessing
				// returns this entry as it is, without evaluating it further.
				result = Entry.Create(Approximations.NumericIntegration(context.SessionProfile, args[0], args[1], args[2], args[3], context).obj.ToTerms());
				return true;
			}
			if (value.Text == "solve" && value.ArgsCount == 2)
			{
				// The two-argument form passes no limits.
				result = Entry.Create(Approximations.NumericSolve(context.SessionProfile, args[0], args[1], context).obj.ToTerms());
				return true;
			}
			if (value.Text == "solve" && value.ArgsCount == 4)
			{
				result = Entry.Create(Approximations.NumericSolve(context.SessionProfile, args[0], args[1], args[2], args[3], context).obj.ToTerms());
				return true;
			}
			if (value.Text == "Gamma" && value.ArgsCount == 1)
			{
				result = Entry.Create(Approximations.GammaFunction(args[0], context).obj.ToTerms());
				return true;
			}
			if (value.Text == "diff" && (value.ArgsCount == 2 || value.ArgsCount == 3))
			{
				// The whole array goes on, so a third argument, the order, is passed when present.
				result = Entry.Create(Approximations.Differentiate(args, context));
				return true;
			}
			if (value.Text == "Jacob" && value.ArgsCount == 2)
			{
				// The discarded outputs are unused here. Any context Approximations assigns
				// through ref replaces only this method's local parameter.
				result = Approximations.GetJacobMatrix(args, out MMatrix _, out MItem[] _, out bool _, ref context).ToEntry();
				return true;
			}
			// Returning false lets the evaluator try the next matching plug-in, and then its own
			// built-ins.
			return false;
		}

		public void Dispose()
		{
		}
	}
}
