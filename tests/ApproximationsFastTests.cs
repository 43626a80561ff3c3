/*
 * Checks the numeric and symbolic calculus functions by running worksheet lines through
 * Worksheet.Run, which gives one output line per input line. Numbers are parsed with the invariant
 * culture and compared within a tolerance. Errors and symbolic results are compared as exact text.
 */
using Xunit;
using static SpecialFunctions.Tests.Worksheet;

namespace SpecialFunctions.Tests
{
	public class ApproximationsFastTests
	{
		[Fact]
		public void IntIntegratesOverSwappedInfiniteAndUnitLimits()
		{
			string[] results = Run("int(x^2, x, 0, 1)", "int(x^2, x, 1, 0)", "int(exp(-x), x, 0, ∞)", "int(1, x, 0*'m, 2*'m)", "int(x^2, 2, 0, 1)");
			Assert.Equal(1.0 / 3, Number(results[0]), 1e-6);
			Assert.Equal(-1.0 / 3, Number(results[1]), 1e-6);
			Assert.Equal(1, Number(results[2]), 1e-6);
			// results[3..] holds the last two outputs: the integral of 1 from 0 m to 2 m keeps its
			// unit as 2*'m, and a number given as the variable is an error.
			Assert.Equal(new[] { "2*'m", "error: Independent variable missing." }, results[3..]);
		}

		[Fact]
		public void SolveFindsEveryRootInTheRangeUpToItsEnd()
		{
			string[] results = Run("solve(x^2≡2, x)", "solve(x^2-2, x, 0, 5)", "solve(x-10≡0, x, 0, 10)", "solve(x-9.97, x)", "solve(x^2+1≡0, x)", "solve(x<1, x)");
			Assert.Matches(@"^mat\(-1\.41421\d*, 1\.41421\d*, 2, 1\)$", results[0]);
			Assert.Equal(1.41421, Number(results[1]), 1e-5);
			// A root exactly at the range end, 10, is still found. x^2+1≡0 has no real root and
			// gives an error, and an inequality is not taken as an equation.
			Assert.Equal(new[] { "10", "9.97", "error: Computing is not possible.", "error: Expected equation." }, results[2..]);
		}

		[Fact]
		public void GammaOfPositiveNumbers()
		{
			string[] results = Run("Gamma(5)", "Gamma(0.5)", "Gamma(-1)");
			Assert.Equal(24, Number(results[0]), 1e-3);
			Assert.Equal(1.77245, Number(results[1]), 1e-5);
			Assert.Equal("error: Expected 0 or positive number.", results[2]);
		}

		[Fact]
		public void DiffOfAnyWholeOrderByAVariable()
		{
			// The third argument is the order: 2 gives the second derivative 6*x, while 1.5 is
			// rejected, and a number cannot stand as the variable.
			Assert.Equal(new[] { "3*x^2", "6*x", "error: Expected integer positive value.", "error: Expected variable." },
				Run("diff(x^3, x)", "diff(x^3, x, 2)", "diff(x^3, x, 1.5)", "diff(x^2, 3)"));
		}

		[Fact]
		public void JacobDifferentiatesEachEquationByEachVariable()
		{
			// Rows follow the equations and cols the variables: d(x^2+y)/dx=2*x, d/dy=1,
			// d(x*y)/dx=y, d/dy=x, then the sizes 2, 2.
			Assert.Equal(new[] { "mat(2*x, 1, y, x, 2, 2)", "mat(2*x, 1, 1)", "error: Invalid equation." },
				Run("Jacob(mat(x^2+y, x*y, 2, 1), mat(x, y, 2, 1))", "Jacob(x^2≡4, x)", "Jacob(mat(x+y, x-y, 2, 1), mat(x, 2, 2, 1))"));
		}
	}
}
