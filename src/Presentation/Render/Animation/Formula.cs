/*
 * Evaluates formula text with a recursive-descent parser that holds one forward-moving position.
 * There is one method per precedence level, from Expression down to Primary, and Name handles
 * variables, constants and function calls. Evaluate accepts the result only when the whole text is
 * consumed and the value is finite. Every syntax error is thrown inside the parser as a
 * FormatException and turned into null.
 */
using System.Globalization;

namespace Zenmetix.App.Modules.Presentation.Render.Animation;

/// <summary>
/// PresentationML animation formula language (tav fmla, anim to/from/by values): numbers,
/// + - * / % ^, parentheses, the variables ppt_x/ppt_y/ppt_w/ppt_h/ppt_r (also with '#'),
/// $, pi, e and the functions abs, acos, asin, atan, ceil, cos, cosh, deg, exp, floor, ln,
/// max, min, rad, rand, sin, sinh, sqrt, tan, tanh. Trigonometry works in radians.
/// </summary>
public static class Formula
{
    /// <summary>
    /// X, Y: centre, W, H: size, all as fractions of the slide; R: rotation in degrees; Dollar: '$'
    /// (the progress or the key value a formula transforms).
    /// </summary>
    public sealed record Variables(double X, double Y, double W, double H, double R, double Dollar);

    /// <summary>Null for null, empty or non-numeric text ("visible") and for malformed formulas.</summary>
    public static double? Evaluate(string? text, Variables v)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var parser = new Parser(text, v);
        try
        {
            double value = parser.Expression();
            parser.SkipSpace();
            // Trailing text, infinity and NaN all give null: "1/0" is infinite, "ln(-1)" is NaN,
            // and "visible" fails in Name because it is neither a variable nor followed by '('.
            return parser.AtEnd && double.IsFinite(value) ? value : null;
        }
        catch (FormatException) { return null; }
    }

    private sealed class Parser(string text, Variables v)
    {
        private int _pos;

        public bool AtEnd => _pos >= text.Length;

        public void SkipSpace() { while (_pos < text.Length && char.IsWhiteSpace(text[_pos])) _pos++; }

        /// <summary>
        /// Every token check skips whitespace first, so "ppt_x + 1" and "ppt_x+1" parse alike.
        /// </summary>
        private bool Take(char c)
        {
            SkipSpace();
            if (_pos < text.Length && text[_pos] == c) { _pos++; return true; }
            return false;
        }

        // expression := term (('+' | '-') term)*
        public double Expression()
        {
            double value = Term();
            while (true)
            {
                // Operators are applied left to right, so "1-2-3" is (1-2)-3 = -4.
                if (Take('+')) value += Term();
                else if (Take('-')) value -= Term();
                else return value;
            }
        }

        // term := unary (('*' | '/' | '%') unary)*
        private double Term()
        {
            double value = Unary();
            while (true)
            {
                // % is the C# remainder and keeps the sign of the left operand: "-7%3" gives -1.
                if (Take('*')) value *= Unary();
                else if (Take('/')) value /= Unary();
                else if (Take('%')) value %= Unary();
                else return value;
            }
        }

        // unary := ('-' | '+') unary | power
        private double Unary()
        {
            // A sign binds more loosely than '^', so "-2^2" is -(2^2) = -4; "2^-1" works because
            // the exponent is parsed as a unary.
            if (Take('-')) return -Unary();
            if (Take('+')) return Unary();
            return Power();
        }

        // power := primary ('^' unary)?   (right associative)
        private double Power()
        {
            double value = Primary();
            // The exponent goes through Unary, which reaches Power again, so "2^3^2" is 2^(3^2) =
            // 512.
            return Take('^') ? Math.Pow(value, Unary()) : value;
        }

        private double Primary()
        {
            SkipSpace();
            if (AtEnd) throw new FormatException();
            char c = text[_pos];
            if (Take('('))
            {
                double inner = Expression();
                if (!Take(')')) throw new FormatException();
                return inner;
            }
            if (char.IsDigit(c) || c == '.') return Number();
            if (Take('$')) return v.Dollar;
            if (c == '#' || char.IsLetter(c) || c == '_') return Name();
            throw new FormatException();
        }

        private double Number()
        {
            int start = _pos;
            while (_pos < text.Length && (char.IsDigit(text[_pos]) || text[_pos] == '.')) _pos++;
            // An exponent only when digits follow, so "2*e" keeps e as the constant.
            if (_pos + 1 < text.Length && text[_pos] is 'e' or 'E')
            {
                int p = _pos + 1;
                if (p < text.Length && text[p] is '+' or '-') p++;
                // For "1e3" the exponent is taken and the number is 1000. For "2e" or "2e+x" the
                // 'e' is left unread and the number ends before it.
                if (p < text.Length && char.IsDigit(text[p]))
                {
                    _pos = p;
                    while (_pos < text.Length && char.IsDigit(text[_pos])) _pos++;
                }
            }
            if (!double.TryParse(text.AsSpan(start, _pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
                throw new FormatException();
            return n;
        }

        private double Name()
        {
            int start = _pos;
            // The '#' is consumed and then stripped, so "#ppt_x" matches ppt_x; lower-casing also
            // lets "PPT_X" and "PI" match.
            if (text[_pos] == '#') _pos++;
            while (_pos < text.Length && (char.IsLetterOrDigit(text[_pos]) || text[_pos] == '_')) _pos++;
            string name = text[start.._pos].TrimStart('#').ToLowerInvariant();
            switch (name)
            {
                case "ppt_x": return v.X;
                case "ppt_y": return v.Y;
                case "ppt_w": return v.W;
                case "ppt_h": return v.H;
                case "ppt_r": return v.R;
                case "pi": return Math.PI;
                case "e": return Math.E;
            }
            // Any other name must be a call, so an unknown bare name throws.
            if (!Take('(')) throw new FormatException();
            var args = new List<double>();
            if (!Take(')'))
            {
                do args.Add(Expression()); while (Take(','));
                if (!Take(')')) throw new FormatException();
            }
            // Single-argument functions reject any other count, so "sin(1,2)" and "sin()" fail.
            double One() => args.Count == 1 ? args[0] : throw new FormatException();
            // max and min need at least one argument and otherwise fall to the throwing arm.
            // rand() uses a multiplier of 1 and rand(10) returns a value in [0, 10).
            return name switch
            {
                "abs" => Math.Abs(One()),
                "acos" => Math.Acos(One()),
                "asin" => Math.Asin(One()),
                "atan" => Math.Atan(One()),
                "ceil" => Math.Ceiling(One()),
                "cos" => Math.Cos(One()),
                "cosh" => Math.Cosh(One()),
                "deg" => One() * 180 / Math.PI,
                "exp" => Math.Exp(One()),
                "floor" => Math.Floor(One()),
                "ln" => Math.Log(One()),
                "max" when args.Count > 0 => args.Max(),
                "min" when args.Count > 0 => args.Min(),
                "rad" => One() * Math.PI / 180,
                "rand" => Random.Shared.NextDouble() * (args.Count == 1 ? args[0] : 1),
                "sin" => Math.Sin(One()),
                "sinh" => Math.Sinh(One()),
                "sqrt" => Math.Sqrt(One()),
                "tan" => Math.Tan(One()),
                "tanh" => Math.Tanh(One()),
                _ => throw new FormatException(),
            };
        }
    }
}
