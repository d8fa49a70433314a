// ExpressionEvaluator.cs — the calculator evaluator. Parses an arithmetic
// expression and returns its value. Invariant-culture numbers ('.' decimal
// separator).
namespace PelbeTec.Client.App
{
    /// <summary>Безопасный вычислитель арифметического выражения (без eval):
    /// + − × ÷ %, ^, скобки, унарные ±, факториал !,
    /// функции sin cos tan asin acos atan sqrt ln log abs exp, константы π e.
    /// Углы — в градусах (System.Math работает в радианах, конвертируем внутри).</summary>
    public sealed class ExpressionEvaluator
    {
        /// <summary>true — аргументы sin/cos/tan в градусах.</summary>
        public bool UseDegrees { get; set; } = true;

        /// <summary>
        /// The input text and the cursor position are shared by all the parse methods, and each
        /// Evaluate call resets them. The methods form a precedence chain: Expr calls Term, Term
        /// calls Factor, Factor calls Unary, Unary calls Postfix, and Postfix calls Primary.
        /// </summary>
        private string _s = "";
        private int _pos;

        public double Evaluate(string expr)
        {
            // Display symbols are mapped to ASCII operators first; "√" is kept and read as a
            // prefix square root, so "√(9)" yields 3.
            _s = (expr ?? "").Replace('×', '*').Replace('÷', '/').Replace('−', '-')
                             .Replace("π", "pi").Trim();
            _pos = 0;
            double v = ParseExpr();
            SkipWs();
            // Input that is not fully consumed is rejected. For "2 3", parsing stops after 2 with
            // the cursor at 2 while the length is 3, so it throws.
            if (_pos != _s.Length)
                throw new System.FormatException(PelbeTec.Shared.Loc.F("cli.extra_characters_at", _pos));
            return v;
        }

        /// <summary>
        /// Left-associative: "8-3-2" is computed as (8-3)-2 = 3.
        /// </summary>
        private double ParseExpr()
        {
            double v = ParseTerm();
            for (; ; )
            {
                SkipWs();
                if (Match('+')) v += ParseTerm();
                else if (Match('-')) v -= ParseTerm();
                else break;
            }
            return v;
        }

        /// <summary>
        /// % is the floating remainder, whose sign follows the dividend, so -7%3 = -1. Division by
        /// zero gives an infinity rather than an exception.
        /// </summary>
        private double ParseTerm()
        {
            double v = ParseFactor();
            for (; ; )
            {
                SkipWs();
                if (Match('*')) v *= ParseFactor();
                else if (Match('/')) v /= ParseFactor();
                else if (Match('%')) v %= ParseFactor();
                else break;
            }
            return v;
        }

        private double ParseFactor()
        {
            double v = ParseUnary();
            SkipWs();
            // The exponent recurses into ParseFactor, so 2^3^2 = 2^9 = 512. The base comes from
            // ParseUnary, so a leading minus binds tighter: -2^2 gives 4.
            if (Match('^')) return System.Math.Pow(v, ParseFactor());   // правоассоциативно
            return v;
        }

        private double ParseUnary()
        {
            SkipWs();
            // Unary signs nest, so "--3" gives 3. √ takes the following unary, so "√4^2" is (√4)^2
            // = 4, while "√9!" takes the root of 9!.
            if (Match('+')) return ParseUnary();
            if (Match('-')) return -ParseUnary();
            if (Match('√')) return System.Math.Sqrt(ParseUnary());
            return ParsePostfix();
        }

        private double ParsePostfix()
        {
            double v = ParsePrimary();
            SkipWs();
            if (Match('!'))
            {
                // 170 is the largest integer whose factorial fits in a double; for example, 5!
                // gives 120. Negative or fractional values throw.
                if (v < 0 || v != System.Math.Floor(v) || v > 170)
                    throw new System.FormatException(PelbeTec.Shared.Loc.T("cli.invalid_factorial"));
                double f = 1;
                for (int i = 2; i <= (int)v; i++) f *= i;
                return f;
            }
            return v;
        }

        private double ParsePrimary()
        {
            SkipWs();
            if (Match('('))
            {
                double v = ParseExpr();
                SkipWs();
                if (!Match(')')) throw new System.FormatException(PelbeTec.Shared.Loc.T("cli.missing"));
                return v;
            }
            // A number may start with '.', so ".5" parses.
            if (_pos < _s.Length && (char.IsDigit(_s[_pos]) || _s[_pos] == '.'))
                return ParseNumber();

            // Identifiers contain letters only, and there is no implicit multiplication.
            // "log10(x)" reads "log" and then fails on the missing '('. "2pi" fails as extra
            // characters.
            if (_pos < _s.Length && char.IsLetter(_s[_pos]))
            {
                int start = _pos;
                while (_pos < _s.Length && char.IsLetter(_s[_pos])) _pos++;
                string ident = _s.Substring(start, _pos - start).ToLowerInvariant();
                // Constants are matched case-insensitively, so "PI" and "E" also work. π was
                // already rewritten to "pi" in Evaluate.
                if (ident == "pi") return System.Math.PI;
                if (ident == "e") return System.Math.E;
                SkipWs();
                if (!Match('('))
                    throw new System.FormatException(PelbeTec.Shared.Loc.F("cli.function_is_missing", ident));
                double x = ParseExpr();
                SkipWs();
                if (!Match(')')) throw new System.FormatException(PelbeTec.Shared.Loc.T("cli.missing"));
                return ApplyFunc(ident, x);
            }
            throw new System.FormatException(PelbeTec.Shared.Loc.F("cli.unexpected_character_at", _pos));
        }

        /// <summary>
        /// With UseDegrees on, trig inputs are converted to radians and inverse-trig results back
        /// to degrees. For example, sin(30) is about 0.5 and asin(1) is 90.
        /// </summary>
        private double ApplyFunc(string name, double x)
        {
            return name switch
            {
                "sin" => System.Math.Sin(ToRad(x)),
                "cos" => System.Math.Cos(ToRad(x)),
                "tan" => System.Math.Tan(ToRad(x)),
                "asin" => FromRad(System.Math.Asin(x)),
                "acos" => FromRad(System.Math.Acos(x)),
                "atan" => FromRad(System.Math.Atan(x)),
                "sqrt" => System.Math.Sqrt(x),
                "ln" => System.Math.Log(x),
                "log" => System.Math.Log10(x),
                "abs" => System.Math.Abs(x),
                "exp" => System.Math.Exp(x),
                _ => throw new System.FormatException(PelbeTec.Shared.Loc.F("cli.unsupported_function", name)),
            };
            double ToRad(double v) => UseDegrees ? v * System.Math.PI / 180.0 : v;
            double FromRad(double v) => UseDegrees ? v * 180.0 / System.Math.PI : v;
        }

        private double ParseNumber()
        {
            int start = _pos;
            while (_pos < _s.Length && (char.IsDigit(_s[_pos]) || _s[_pos] == '.')) _pos++;
            // An e or E counts as an exponent only when followed by a digit or sign, so "1e-3"
            // gives 0.001. In "2e" the e is left unread and causes the extra-characters error.
            if (_pos < _s.Length && (_s[_pos] == 'e' || _s[_pos] == 'E')
                && _pos + 1 < _s.Length && (char.IsDigit(_s[_pos + 1]) || _s[_pos + 1] == '+' || _s[_pos + 1] == '-'))
            {
                _pos++;
                if (_s[_pos] == '+' || _s[_pos] == '-') _pos++;
                while (_pos < _s.Length && char.IsDigit(_s[_pos])) _pos++;
            }
            // The scan accepts any run of digits and dots, so "1.2.3" reaches double.Parse, which
            // then throws a FormatException.
            return double.Parse(_s.Substring(start, _pos - start), System.Globalization.CultureInfo.InvariantCulture);
        }

        private void SkipWs() { while (_pos < _s.Length && char.IsWhiteSpace(_s[_pos])) _pos++; }

        /// <summary>
        /// The character is consumed only on a match. On a miss, only the whitespace is skipped.
        /// </summary>
        private bool Match(char c)
        {
            SkipWs();
            if (_pos < _s.Length && _s[_pos] == c) { _pos++; return true; }
            return false;
        }
    }
}
