// Stand-in for the MathParser.org-mXparser package: evaluates an arithmetic expression such as
// "12+7" with System.Data's DataTable.Compute.
using System;
using System.Data;
using System.Globalization;
using System.Linq;

namespace org.mariuszgromada.math.mxparser
{
    public class Expression
    {
        const string ArithmeticChars = "0123456789.+-*/%()";

        readonly string expressionString;

        public Expression(string expressionString)
        {
            this.expressionString = expressionString;
        }

        /// <summary>The value of the expression; NaN when the text is not arithmetic.</summary>
        public double calculate()
        {
            if (string.IsNullOrWhiteSpace(expressionString) || expressionString.Any(c => ArithmeticChars.IndexOf(c) < 0 && !char.IsWhiteSpace(c)))
                return double.NaN;
            try
            {
                return Convert.ToDouble(new DataTable().Compute(expressionString, null), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return double.NaN;
            }
        }
    }
}
