/*
 * Evaluates arithmetic expression strings to doubles and lists the parameter names they use, and
 * resolves named parameters that may refer to one another. Evaluate runs a one-pass
 * recursive-descent Parser whose methods nest by precedence: ParseExpression (+ -) calls ParseTerm
 * (* /), which calls ParseUnary (sign), then ParsePower (^), then ParsePrimary (groups, numbers
 * with length suffixes, function calls, constants, other names). GetVariables scans the text on
 * its own, without evaluating, using the same identifier, number and function-call rules.
 * ParameterScope passes its own Get as the resolver, so a parameter's expression evaluates the
 * parameters it names recursively, with caching and cycle detection.
 */
using System.Globalization;
using AntennaCore.Model;

namespace AntennaCore.Expressions;

/// <summary>Thrown when an expression cannot be evaluated.</summary>
public class ExpressionException : Exception
{
    public ExpressionException(string message) : base(message) { }
}

/// <summary>
/// CST-style arithmetic expression evaluator (double precision). Supports parameter references,
/// length suffixes (3.5mm), exponents (1e-9), constants (pi, eps, c0), functions and arithmetic:
///   + - * / ^, unary minus, parentheses, functions sin cos tan sind cosd tand asin acos atan atan2
///   sqrt abs exp log log10 round floor ceil mod min max.
/// </summary>
public static class ExpressionEvaluator
{
    /// <summary>
    /// Lookups are case-sensitive, so "PI" is not a constant and goes to the resolver. Because
    /// ParsePrimary checks constants before the resolver, a parameter named pi, eps or c0 is never
    /// consulted.
    /// </summary>
    internal static readonly Dictionary<string, double> Constants = new(StringComparer.Ordinal)
    {
        ["pi"] = Math.PI,
        ["eps"] = 2.220446049250313e-16,
        ["c0"] = 299792458.0
    };

    /// <summary>
    /// Every function receives at least one argument, but extra ones are ignored except by min and
    /// max; atan2 and mod read a[1], and with one argument the call is reported as an
    /// ExpressionException.
    /// </summary>
    internal static readonly Dictionary<string, Func<double[], double>> Functions =
        new(StringComparer.Ordinal)
        {
            ["sin"] = a => Math.Sin(a[0]),
            ["cos"] = a => Math.Cos(a[0]),
            ["tan"] = a => Math.Tan(a[0]),
            ["sind"] = a => Math.Sin(a[0] * Math.PI / 180),
            ["cosd"] = a => Math.Cos(a[0] * Math.PI / 180),
            ["tand"] = a => Math.Tan(a[0] * Math.PI / 180),
            ["asin"] = a => Math.Asin(a[0]),
            ["acos"] = a => Math.Acos(a[0]),
            ["atan"] = a => Math.Atan(a[0]),
            ["atan2"] = a => Math.Atan2(a[0], a[1]),
            ["sqrt"] = a => Math.Sqrt(a[0]),
            ["abs"] = a => Math.Abs(a[0]),
            ["exp"] = a => Math.Exp(a[0]),
            ["log"] = a => Math.Log(a[0]),
            ["log10"] = a => Math.Log10(a[0]),
            ["round"] = a => Math.Round(a[0], MidpointRounding.AwayFromZero),
            ["floor"] = a => Math.Floor(a[0]),
            ["ceil"] = a => Math.Ceiling(a[0]),
            ["mod"] = a => a[0] - Math.Floor(a[0] / a[1]) * a[1],
            ["min"] = a => a.Min(),
            ["max"] = a => a.Max(),
        };

    /// <summary>
    /// Single-use cursor over one string; every parse method advances _pos past what it consumed
    /// and returns the value at once, so no syntax tree is built.
    /// </summary>
    private sealed class Parser
    {
        private readonly string _text;
        private readonly Func<string, double> _resolve;
        private int _pos;
        /// <summary>
        /// Nesting depth of function argument lists; while it is above zero, IsDecimalComma rejects
        /// every comma, so inside a call a comma separates arguments.
        /// </summary>
        private int _funcDepth;

        public Parser(string text, Func<string, double> resolve)
        {
            _text = text;
            _resolve = resolve;
        }

        /// <summary>
        /// Catches text left after a complete expression, such as "2 3" or a stray ")"; the
        /// reported position is 1-based.
        /// </summary>
        public void ExpectEnd()
        {
            SkipWs();
            if (_pos < _text.Length)
                throw new ExpressionException($"Unexpected '{_text[_pos]}' at position {_pos + 1} in \"{_text}\"");
        }

        /// <summary>
        /// Left-associative: "8-3-2" gives (8-3)-2 = 3.
        /// </summary>
        public double ParseExpression()
        {
            double v = ParseTerm();
            while (true)
            {
                SkipWs();
                if (Match('+')) v += ParseTerm();
                else if (Match('-')) v -= ParseTerm();
                else break;
            }
            return v;
        }

        /// <summary>
        /// Left-associative: "8/4/2" gives 1. Calling ParseUnary for each operand is what lets
        /// "2*-3" give -6.
        /// </summary>
        private double ParseTerm()
        {
            double v = ParseUnary();
            while (true)
            {
                SkipWs();
                if (MatchOp('*')) v *= ParseUnary();
                else if (MatchOp('/')) v /= ParseUnary();
                else break;
            }
            return v;
        }

        /// <summary>
        /// A sign binds looser than ^, so "-2^2" gives -(2^2) = -4.
        /// </summary>
        private double ParseUnary()
        {
            SkipWs();
            if (Match('-')) return -ParseUnary();
            if (Match('+')) return ParseUnary();
            return ParsePower();
        }

        private double ParsePower()
        {
            double b = ParsePrimary();
            SkipWs();
            if (MatchOp('^'))
            {
                // The exponent is read with ParseUnary, so it may carry a sign and chains group to
                // the right: "2^-1" gives 0.5 and "2^3^2" gives 2^9 = 512.
                return Math.Pow(b, ParseUnary());
            }
            return b;
        }

        private double ParsePrimary()
        {
            SkipWs();
            if (_pos >= _text.Length) throw new ExpressionException("Unexpected end of \"" + _text + "\"");
            char c = _text[_pos];

            // Round and square brackets both group, but each must close with its own kind, so
            // "(1]" fails.
            if (c is '(' or '[')
            {
                char close = c == '(' ? ')' : ']';
                _pos++;
                double v = ParseExpression();
                SkipWs();
                if (!Match(close)) throw new ExpressionException($"Missing '{close}' in \"{_text}\"");
                return v;
            }

            // A leading dot starts a number only when a digit follows, so ".5" is read as a number
            // and a lone "." falls through to the error below.
            if (char.IsDigit(c) || (c == '.' && _pos + 1 < _text.Length && char.IsDigit(_text[_pos + 1])))
                return ParseNumber();

            if (char.IsLetter(c) || c == '_')
            {
                int start = _pos;
                while (_pos < _text.Length && (char.IsLetterOrDigit(_text[_pos]) || _text[_pos] == '_')) _pos++;
                string name = _text[start.._pos];
                SkipWs();
                // A call needs a known function name followed by "(" (spaces allowed). "sin" with
                // no parenthesis is treated as a name, and "foo(2)" resolves foo and then fails in
                // ExpectEnd at the "(".
                if (_pos < _text.Length && _text[_pos] == '(' && Functions.TryGetValue(name, out var fn))
                {
                    _pos++;
                    var args = new List<double>();
                    SkipWs();
                    if (!Match(')'))
                    {
                        // The counter goes back down in finally, so an exception thrown inside the
                        // arguments leaves the depth unchanged.
                        _funcDepth++;
                        try
                        {
                            do { args.Add(ParseExpression()); SkipWs(); } while (Match(','));
                        }
                        finally { _funcDepth--; }
                        if (!Match(')')) throw new ExpressionException($"Missing ')' after arguments of {name}");
                    }
                    // Empty parentheses as in "sin()" fail here, which guarantees a[0] exists for
                    // every function.
                    if (args.Count == 0) throw new ExpressionException($"{name}() needs arguments");
                    // A function that reads a[1] with only one argument, such as atan2(1), throws
                    // IndexOutOfRangeException, which is reported as an ExpressionException. mod
                    // is floored, so the result takes the divisor's sign: mod(-7,3) = -7 -
                    // floor(-2.33)*3 = -7 + 9 = 2.
                    try { return fn(args.ToArray()); }
                    catch (IndexOutOfRangeException)
                    {
                        throw new ExpressionException($"{name}() needs more arguments");
                    }
                }
                if (Constants.TryGetValue(name, out double k)) return k;
                // Identifiers that are neither a call nor a constant go to the caller's resolver,
                // which decides what an unknown name does.
                return _resolve(name);
            }

            throw new ExpressionException($"Unexpected '{c}' at position {_pos + 1} in \"{_text}\"");
        }

        /// <summary>
        /// A comma counts as a decimal point only outside function arguments and only with a digit
        /// directly on each side. So "1,5" at top level gives 1.5, "max(1,5)" gives 5, and "1, 5"
        /// fails at the comma.
        /// </summary>
        private bool IsDecimalComma()
            => _funcDepth == 0 && _text[_pos] == ',' && _pos > 0 && char.IsDigit(_text[_pos - 1])
                && _pos + 1 < _text.Length && char.IsDigit(_text[_pos + 1]);

        private double ParseNumber()
        {
            int start = _pos;
            bool commaDecimal = false;
            while (_pos < _text.Length && (char.IsDigit(_text[_pos]) || _text[_pos] == '.' || IsDecimalComma()))
            {
                // Stops before a dot that begins .* ./ or .^, so "2.*3" reads 2 and then the
                // operator, giving 6.
                if (_text[_pos] == '.' && _pos + 1 < _text.Length && "*/^".Contains(_text[_pos + 1])) break;
                if (_text[_pos] == ',') commaDecimal = true;
                _pos++;
            }
            // The e and its sign are consumed only when a digit follows, so "1e-9" is one number.
            // Otherwise the letters are left for the unit check.
            if (_pos < _text.Length && (_text[_pos] == 'e' || _text[_pos] == 'E'))
            {
                int q = _pos + 1;
                if (q < _text.Length && (_text[q] == '+' || _text[q] == '-')) q++;
                if (q < _text.Length && char.IsDigit(_text[q]))
                {
                    _pos = q;
                    while (_pos < _text.Length && char.IsDigit(_text[_pos])) _pos++;
                }
            }
            string num = _text[start.._pos];
            if (commaDecimal) num = num.Replace(',', '.');
            if (!double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                throw new ExpressionException("Invalid number '" + num + "'");
            // A recognised suffix, optionally after spaces as in "3.5 mm", multiplies the value by
            // that suffix's factor. The number then comes out in millimetres.
            int next = UnitAfter(_text, _pos, out double factor);
            if (next > 0) { _pos = next; v *= factor; }
            return v;
        }

        private bool MatchOp(char op)
        {
            if (_pos < _text.Length && _text[_pos] == op) { _pos++; return true; }
            // element-wise operators (.* ./ .^) behave exactly like the scalar ones
            if (_pos + 1 < _text.Length && _text[_pos] == '.' && _text[_pos + 1] == op) { _pos += 2; return true; }
            return false;
        }

        private bool Match(char c)
        {
            if (_pos < _text.Length && _text[_pos] == c) { _pos++; return true; }
            return false;
        }

        private void SkipWs()
        {
            while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos])) _pos++;
        }
    }

    /// <summary>Evaluates an expression; resolveVariable is called for unknown identifiers.</summary>
    public static double Evaluate(string expression, Func<string, double> resolveVariable)
    {
        // Blank or whitespace-only text is rejected before parsing.
        if (string.IsNullOrWhiteSpace(expression)) throw new ExpressionException("Empty expression");
        var p = new Parser(expression, resolveVariable);
        double v = p.ParseExpression();
        p.ExpectEnd();
        return v;
    }

    /// <summary>Parameter names used by an expression (constants and functions excluded, order preserved once).</summary>
    public static IReadOnlyList<string> GetVariables(string expression)
    {
        // Works purely on the text, so it succeeds on expressions that would not evaluate and
        // never calls a resolver.
        var result = new List<string>();
        int i = 0;
        while (i < expression.Length)
        {
            char c = expression[i];
            if (char.IsLetter(c) || c == '_')
            {
                int start = i;
                while (i < expression.Length && (char.IsLetterOrDigit(expression[i]) || expression[i] == '_')) i++;
                string name = expression[start..i];
                int j = i;
                while (j < expression.Length && char.IsWhiteSpace(expression[j])) j++;
                // Same test as ParsePrimary: a function name counts as a call only when "("
                // follows it. A bare "sin" is therefore listed as a parameter.
                bool isCall = j < expression.Length && expression[j] == '(' && Functions.ContainsKey(name);
                // List.Contains keeps only the first occurrence of a name, so names are returned
                // in order of first appearance.
                if (!isCall && !Constants.ContainsKey(name) && !result.Contains(name)) result.Add(name);
            }
            else if (char.IsDigit(c) || c == '.')
            {
                i++;
                while (i < expression.Length && (char.IsDigit(expression[i]) || expression[i] == '.')) i++;
                // exponent, e.g. 1e-9 — without this the 'e' and the sign would come out as a parameter
                if (i < expression.Length && (expression[i] == 'e' || expression[i] == 'E'))
                {
                    int q = i + 1;
                    if (q < expression.Length && (expression[q] == '+' || expression[q] == '-')) q++;
                    if (q < expression.Length && char.IsDigit(expression[q]))
                    {
                        i = q;
                        while (i < expression.Length && char.IsDigit(expression[i])) i++;
                    }
                }
                // 3.5mm, 0.1in — the unit is not a parameter either
                if (UnitAfter(expression, i, out _) is { } next and > 0) i = next;
            }
            else i++;
        }
        return result;
    }

    /// <summary>Index just past a length suffix ("mm", "cm", "um", "in", …) after a number, and its mm-factor.</summary>
    private static int UnitAfter(string text, int pos, out double mmPerUnit)
    {
        mmPerUnit = 0;
        int u = pos;
        while (u < text.Length && text[u] == ' ') u++;
        int start = u;
        while (u < text.Length && char.IsLetter(text[u])) u++;
        // A run of letters that carries on into a digit or underscore, as in "3mm2" or "3mm_x", is
        // not taken as a unit.
        if (u == start || (u < text.Length && (char.IsDigit(text[u]) || text[u] == '_'))) return 0;
        return LengthUnits.TryFactorOfSuffix(text[start..u], out mmPerUnit) ? u : 0;
    }
}

/// <summary>A set of named parameter expressions with evaluated values.</summary>
public sealed class ParameterScope
{
    /// <summary>
    /// Later entries with the same key overwrite earlier ones.
    /// </summary>
    private readonly Dictionary<string, string> _expressions;
    private readonly Dictionary<string, double> _values = new(StringComparer.Ordinal);
    /// <summary>
    /// Names whose evaluation is in progress further up the current Get call chain; re-entering one
    /// of them means a cycle.
    /// </summary>
    private readonly HashSet<string> _evaluating = new(StringComparer.Ordinal);

    /// <summary>Parameter name → expression ("1.55e9", "width/2", "3.5mm" ...).</summary>
    public ParameterScope(IEnumerable<KeyValuePair<string, string>> expressions)
    {
        _expressions = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in expressions) _expressions[kv.Key] = kv.Value;
    }

    /// <summary>
    /// Holds only the parameters evaluated successfully so far; failures are never cached.
    /// </summary>
    public IReadOnlyDictionary<string, double> Values => _values;

    /// <summary>Value of a parameter (from the scope or an expression), cached.</summary>
    public double Get(string name)
    {
        if (_values.TryGetValue(name, out double v)) return v;
        if (!_expressions.TryGetValue(name, out var expr))
            throw new ExpressionException($"Unknown parameter '{name}'");
        // With a = "b+1" and b = "a*2", Get("a") calls Get("b"), which calls Get("a") and throws
        // here. Each frame then adds its own prefix, so the message becomes "a: b: Circular
        // reference involving 'a'".
        if (!_evaluating.Add(name)) throw new ExpressionException($"Circular reference involving '{name}'");
        try
        {
            v = ExpressionEvaluator.Evaluate(expr, Get);
        }
        catch (ExpressionException ex) when (!ex.Message.StartsWith(name + ":", StringComparison.Ordinal))
        {
            // The filter skips adding a prefix when the message already starts with this name, so
            // the same name is not prefixed twice in a row.
            throw new ExpressionException($"{name}: {ex.Message}");
        }
        finally
        {
            // Clearing the mark even on failure means a later Get of the same name retries instead
            // of reporting a false cycle.
            _evaluating.Remove(name);
        }
        _values[name] = v;
        return v;
    }

    /// <summary>Evaluate all parameter expressions; returns failures (name → message).</summary>
    public Dictionary<string, string> EvaluateAll()
    {
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string name in _expressions.Keys)
        {
            // Each failure is recorded under its own name. A parameter that depends on a broken
            // one also fails, with the chain of names in its message. Dependencies already cached
            // by earlier iterations are returned without being evaluated again.
            try { Get(name); }
            catch (ExpressionException ex) { errors[name] = ex.Message; }
        }
        return errors;
    }

    /// <summary>Evaluates a free expression using the scope's parameters.</summary>
    public double Eval(string expression) => ExpressionEvaluator.Evaluate(expression, Get);
}
