/*
 * Validate and ValidateArithmetic first handle blank text, then parse: the first with
 * double.TryParse, the second with TryEvaluate. Both pass the result to CheckValue, which tests
 * finiteness, then decimal places, then the inclusive range. TryEvaluate is a recursive-descent
 * parser: ParseSum calls ParseProduct, which calls ParseFactor, and ParseFactor calls ParseSum
 * again inside parentheses, so * and / bind tighter than + and -. All levels share one position
 * index passed by reference, and any syntax error is a FormatException caught in TryEvaluate.
 */
using System;
using System.Globalization;

namespace SoftwareCommon.Utilities
{
    /// <summary>
    /// Validates and parses numbers typed by the user, in the invariant culture. The arithmetic forms also accept
    /// an expression of numbers with + - * / and parentheses, e.g. "100 + 2.5*4".
    /// </summary>
    public static class Number
    {
        /// <summary>
        /// Returns an error message, or null when the text is a number with at most the given decimals within
        /// [minValue, maxValue]. With allowEmpty, empty text is accepted and parses as 0.
        /// </summary>
        public static string Validate(this string text, string unit, int decimals, double minValue, double maxValue,
                                      bool allowEmpty = false)
        {
            if (string.IsNullOrWhiteSpace(text))
                return allowEmpty ? null : "A value is required.";
            // NumberStyles.Float accepts a sign, a decimal point and an exponent but no thousands
            // separators, so "1,000" is rejected.
            if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                return "The value is not a number.";
            return CheckValue(value, unit, decimals, minValue, maxValue);
        }

        /// <summary>
        /// As <see cref="Validate"/>, for an arithmetic expression.
        /// </summary>
        public static string ValidateArithmetic(this string text, string unit, int decimals = 0,
                                                double minValue = double.MinValue, double maxValue = double.MaxValue,
                                                bool allowEmpty = false)
        {
            if (string.IsNullOrWhiteSpace(text))
                return allowEmpty ? null : "A value is required.";
            // A plain number also goes through the expression parser, as a sum with a single term.
            if (!TryEvaluate(text, out var value))
                return "The value is not a number or an arithmetic expression.";
            return CheckValue(value, unit, decimals, minValue, maxValue);
        }

        public static double ParseDouble(this string text)
        {
            return string.IsNullOrWhiteSpace(text) ? 0 : double.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public static double ParseDoubleArithmetic(this string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0;
            if (!TryEvaluate(text, out var value))
                throw new FormatException("'" + text + "' is not a number or an arithmetic expression.");
            return value;
        }

        public static int ParseIntArithmetic(this string text)
        {
            // Math.Round rounds midpoints to even, so "2.5" gives 2 and "3.5" gives 4.
            return (int)Math.Round(ParseDoubleArithmetic(text));
        }

        private static string CheckValue(double value, string unit, int decimals, double minValue, double maxValue)
        {
            var unitText = string.IsNullOrEmpty(unit) ? "" : " " + unit;
            // Division by zero does not throw in the evaluator, so "1/0" arrives here as infinity
            // and is rejected.
            if (double.IsNaN(value) || double.IsInfinity(value))
                return "The value is not a finite number.";
            // The tolerance is relative to the value. With 1 decimal, 0.1+0.2 evaluates to
            // 0.30000000000000004 and rounds to 0.3; the difference of about 6e-17 passes. With 0
            // decimals, 2.5 rounds to 2 and fails.
            if (Math.Abs(Math.Round(value, decimals) - value) > 1e-9 * Math.Max(1, Math.Abs(value)))
                return decimals == 0 ? "The value must be a whole number." : $"The value may have at most {decimals} decimal(s).";
            // Both bounds are inclusive.
            if (value < minValue || value > maxValue)
                return $"The value must be from {minValue.ToString(CultureInfo.InvariantCulture)}{unitText} to {maxValue.ToString(CultureInfo.InvariantCulture)}{unitText}.";
            return null;
        }

        private static bool TryEvaluate(string text, out double value)
        {
            var position = 0;
            try
            {
                value = ParseSum(text, ref position);
                SkipSpaces(text, ref position);
                // The whole text must be consumed: "2 3" parses 2, stops at the 3, and is
                // rejected.
                return position == text.Length;
            }
            catch (FormatException)
            {
                value = 0;
                return false;
            }
        }

        private static double ParseSum(string text, ref int position)
        {
            // Operators at one level are applied left to right, so "10-2-3" is (10-2)-3 = 5.
            var value = ParseProduct(text, ref position);
            while (true)
            {
                SkipSpaces(text, ref position);
                if (position >= text.Length || (text[position] != '+' && text[position] != '-'))
                    return value;
                var op = text[position++];
                var operand = ParseProduct(text, ref position);
                value = op == '+' ? value + operand : value - operand;
            }
        }

        private static double ParseProduct(string text, ref int position)
        {
            var value = ParseFactor(text, ref position);
            while (true)
            {
                SkipSpaces(text, ref position);
                if (position >= text.Length || (text[position] != '*' && text[position] != '/'))
                    return value;
                var op = text[position++];
                var operand = ParseFactor(text, ref position);
                value = op == '*' ? value * operand : value / operand;
            }
        }

        private static double ParseFactor(string text, ref int position)
        {
            SkipSpaces(text, ref position);
            if (position >= text.Length)
                throw new FormatException();
            var c = text[position];
            // Unary signs recurse, so "--2" is 2 and "-(1+2)" is -3.
            if (c == '-' || c == '+')
            {
                position++;
                var operand = ParseFactor(text, ref position);
                return c == '-' ? -operand : operand;
            }
            if (c == '(')
            {
                position++;
                var inner = ParseSum(text, ref position);
                SkipSpaces(text, ref position);
                // A missing closing parenthesis is a syntax error.
                if (position >= text.Length || text[position] != ')')
                    throw new FormatException();
                position++;
                return inner;
            }
            var start = position;
            // Scans digits and dots, an e or E after the first character, and a sign only right
            // after that e. So "1e-3" is one number, while in "2-3" the minus ends it.
            // double.TryParse then rejects forms such as "1.2.3" or an empty scan.
            while (position < text.Length && (char.IsDigit(text[position]) || text[position] == '.'
                   || ((text[position] == 'e' || text[position] == 'E') && position > start)
                   || ((text[position] == '-' || text[position] == '+') && position > start
                       && (text[position - 1] == 'e' || text[position - 1] == 'E'))))
                position++;
            if (!double.TryParse(text.Substring(start, position - start), NumberStyles.Float,
                                 CultureInfo.InvariantCulture, out var number))
                throw new FormatException();
            return number;
        }

        private static void SkipSpaces(string text, ref int position)
        {
            while (position < text.Length && char.IsWhiteSpace(text[position]))
                position++;
        }
    }
}
