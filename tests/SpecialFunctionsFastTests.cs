/*
 * Checks the program-flow, matrix and formatting functions through the example worksheet, one
 * output line per input line. The lines of one Run share a worksheet, so a definition such as s:=0
 * is seen by later lines in the same call. A statement such as for or while outputs an empty line,
 * and its effect is read by printing the variable afterwards. Calls the plug-ins cannot finish,
 * such as rows(5) or eval(z), come back unchanged as text.
 */
using System.Diagnostics;
using SMath.Manager;
using Xunit;
using static SpecialFunctions.Tests.Worksheet;

namespace SpecialFunctions.Tests
{
	public class SpecialFunctionsFastTests
	{
		[Fact]
		public void AndOrStopAtTheDecidingOperandAndLeaveSymbolsToTheHost()
		{
			Assert.Equal(new[] { "1", "0", "1", "0", "x&1" }, Run("2 & 3", "1 & 0", "0 | 5", "0 | 0", "x & 1"));
		}

		[Fact]
		public void ForOverAVectorRunsTheBodyForEachElementUntilBreak()
		{
			// The first loop gives s=1+2+3+4=10. The second breaks at i=3, leaving s=1+2=3.
			Assert.Equal(new[] { "0", "", "10", "0", "", "3", "error: Number required." },
				Run("s:=0", "for(i, mat(1,2,3,4,4,1), s:=s+i)", "s", "s:=0", "for(i, mat(1,2,3,4,4,1), if(i≥3, break, s:=s+i))", "s", "for(f(i), mat(1,2,2,1), 0)"));
		}

		[Fact]
		public void ForWithStartConditionAndStepNeedsANumericStart()
		{
			// p becomes 1*2*3*4*5=120, and a start value q that is not a number gives an error.
			Assert.Equal(new[] { "1", "", "120", "error: Variable required." }, Run("p:=1", "for(k:=1, k≤5, k:=k+1, p:=p*k)", "p", "for(k:=q, k≤5, k:=k+1, 0)"));
		}

		[Fact]
		public void WhileRepeatsUntilTheConditionFailsOrABreak()
		{
			// The loop condition 1 never fails, so only break stops it, once n reaches 8. The
			// trailing 2, 1 of line are layout numbers.
			Assert.Equal(new[] { "0", "", "5", "", "8" }, Run("n:=0", "while(n<5, n:=n+1)", "n", "while(1, line(n:=n+1, if(n≥8, break, 0), 2, 1))", "n"));
		}

		[Fact]
		public void LineGivesItsLastStatementAndSkipsTheLayoutNumbers()
		{
			// a=2 and b=6, so a+b gives 8. The trailing 3, 1 are not run as statements.
			Assert.Equal(new[] { "8" }, Run("line(a:=2, b:=a*3, a+b, 3, 1)"));
		}

		[Fact]
		public void IfTakesTheFirstTrueBranchOrTheElseAndRequiresOneOrZero()
		{
			// Conditions and branches alternate, with an odd last argument as the else. if(0, 1)
			// has no else and gives an empty line, and 5 is neither 1 nor 0.
			Assert.Equal(new[] { "10", "3", "", "error: Number required." }, Run("if(2>1, 10, 20)", "if(0, 1, 0, 2, 3)", "if(0, 1)", "if(5, 1, 2)"));
		}

		[Fact]
		public void TryFallsBackWithTheErrorText()
		{
			// With error as the fallback, the result is the quoted error message.
			Assert.Equal(new[] { "5", "7", "\"Division by zero.\"" }, Run("try(2+3, 7)", "try(1/0, 7)", "try(1/0, error)"));
		}

		[Fact]
		public void SumAndProductOverAnIndexFoldOrStaySymbolic()
		{
			// 1+4+9+16=30 and 5!=120. The limits 4, 1 still give 1+2+3+4=10. The symbolic body is
			// expanded term by term and is not simplified.
			Assert.Equal(new[] { "30", "120", "10", "error: Variable required.", "z*1+z*2+z*3" },
				Run("sum(i^2, i, 1, 4)", "product(k, k, 1, 5)", "sum(i, i, 4, 1)", "sum(i, i, 1.5, 3)", "sum(z*i, i, 1, 3)"));
		}

		[Fact]
		public void EvalFormatsFifteenDigitsOrKeepsWhatIsUndefined()
		{
			Assert.Equal(new[] { "0.333333333333333", "eval(z)" }, Run("eval(1/3)", "eval(z)"));
		}

		[Fact]
		public void AppVersionQuotesTheHostsVersion()
		{
			// Version.ToString(2) keeps only the major and minor parts.
			Assert.Equal(new[] { "\"" + GlobalProfile.Info.Version.ToString(2) + "\"" }, Run("appVersion(2)"));
		}

		[Fact]
		public void ClearLeavesTheNameASymbol()
		{
			Assert.Equal(new[] { "5", "1", "x" }, Run("x:=5", "Clear(x)", "x"));
		}

		[Fact]
		public void SleepWaitsTheMilliseconds()
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			Assert.Equal(new[] { "1" }, Run("Sleep(50)"));
			Assert.True(stopwatch.ElapsedMilliseconds >= 50);
		}

		[Fact]
		public void VectorizeAppliesTheOperationCellByCell()
		{
			// The element-wise product gives 1*4, 2*5 and 3*6. Operands of different sizes are an
			// error.
			Assert.Equal(new[] { "mat(4, 10, 18, 3, 1)", "mat(3, 6, 2, 1)", "error: Rows cols must be same." },
				Run("vectorize(mat(1,2,3,3,1)*mat(4,5,6,3,1))", "vectorize(mat(1,2,2,1)*3)", "vectorize(mat(1,2,2,1)+mat(1,2,3,3,1))"));
		}

		[Fact]
		public void LengthRowsAndColsOfAMatrix()
		{
			Assert.Equal(new[] { "6", "2", "3", "rows(5)" }, Run("length(mat(1,2,3,4,5,6,2,3))", "rows(mat(1,2,3,4,5,6,2,3))", "cols(mat(1,2,3,4,5,6,2,3))", "rows(5)"));
		}

		[Fact]
		public void RowAndColAreOneBasedAndLeaveAnIndexOutOfRangeToTheHost()
		{
			// mat(1,2,3,4,5,6,2,3) is [[1,2,3],[4,5,6]], so row 2 is a 1×3 and col 2 a 2×1. Row 3
			// and col 0 are out of range.
			Assert.Equal(new[] { "mat(4, 5, 6, 1, 3)", "mat(2, 5, 2, 1)", "row(mat(1, 2, 3, 4, 5, 6, 2, 3), 3)", "col(mat(1, 2, 3, 4, 5, 6, 2, 3), 0)" },
				Run("row(mat(1,2,3,4,5,6,2,3), 2)", "col(mat(1,2,3,4,5,6,2,3), 2)", "row(mat(1,2,3,4,5,6,2,3), 3)", "col(mat(1,2,3,4,5,6,2,3), 0)"));
		}

		[Fact]
		public void TransposeSwapsRowsAndCols()
		{
			// The 2×3 becomes a 3×2 read row by row: 1, 4 / 2, 5 / 3, 6.
			Assert.Equal(new[] { "mat(1, 4, 2, 5, 3, 6, 3, 2)" }, Run("transpose(mat(1,2,3,4,5,6,2,3))"));
		}

		[Fact]
		public void RangeStepsTowardTheEndWithTheSecondValueAndUnits()
		{
			// The third argument is the second value, not the step: range(1, 2, 1.5) steps by 0.5.
			// Ranges with units keep the unit on each element.
			Assert.Equal(new[] { "mat(1, 2, 3, 4, 4, 1)", "mat(1, 1.5, 2, 3, 1)", "mat(5, 4, 3, 2, 1, 5, 1)", "error: Number required.", "mat(1*'m, 2*'m, 3*'m, 3, 1)" },
				Run("range(1, 4)", "range(1, 2, 1.5)", "range(5, 1)", "range(1, 4, 0.5)", "range(1*'m, 3*'m)"));
		}

		[Fact]
		public void ForOverARange()
		{
			Assert.Equal(new[] { "0", "", "10" }, Run("s:=0", "for(i, range(1, 4), s:=s+i)", "s"));
		}

		[Fact]
		public void SumOfAVectorFoldsOrStaysSymbolic()
		{
			Assert.Equal(new[] { "6", "1+y", "error: Number required." }, Run("sum(mat(1,2,3,3,1))", "sum(mat(1,y,2,1))", "sum(5)"));
		}

		[Fact]
		public void UnitsOfKeepsTheUnitsOnly()
		{
			Assert.Equal(new[] { "1*'m", "1", "\"abc\"", "UnitsOf(q)" }, Run("UnitsOf(3*'m)", "UnitsOf(5)", "UnitsOf(\"abc\")", "UnitsOf(q)"));
		}

		[Fact]
		public void Num2strReadsDigitsTrimExponentAndZerosFromTheFormat()
		{
			// n3 gives 3.142 but N3 gives 3.141. The z suffix keeps the trailing zeros. 123456
			// with n2 goes to exponent form, but with e8 added it stays whole.
			Assert.Equal(new[] { "\"3.14159\"", "\"3.14\"", "\"3.142\"", "\"3.141\"", "\"2.5000\"", "\"1.23E5\"", "\"123456\"" },
				Run("num2str(3.14159)", "num2str(3.14159, \"n2\")", "num2str(3.14159, \"n3\")", "num2str(3.14159, \"N3\")", "num2str(2.5, \"n4z\")", "num2str(123456, \"n2\")", "num2str(123456, \"n2e8\")"));
		}
	}
}
