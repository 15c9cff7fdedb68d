/*
 * Extends ClosedXML's formula engine in place. It reflects into a workbook's calc engine, finds
 * its function dictionaries, and replaces four built-in lookup and TEXT functions with definitions
 * whose delegates are IL-generated shims. It also adds a table of new functions the same way. Each
 * shim passes the call context, the argument array and a fixed id to Before. For a wrapped
 * function, Before either edits the arguments or answers the call itself; when it returns null,
 * the shim forwards to the original delegate saved by Prepare. For an added function, CallExtra
 * gathers the arguments into Arg wrappers, runs the table entry, and converts the answer back to
 * the engine's value type. Reflection handles are resolved once under a lock, and the formula's
 * sheet is kept in a thread-static field that each call sets first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;

using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// Lookup and TEXT functions that ClosedXML's calc engine answers differently from Excel, and functions
/// it does not know at all, patched into the engine's function tables.
/// </summary>
public static class SheetFunctions
{
	/// <summary>
	/// Every text comparison, case mapping and culture-aware number or date parse in this class
	/// uses this culture. Under Turkish rules, i pairs with İ and ı pairs with I, so "istanbul" and
	/// "İSTANBUL" compare equal.
	/// </summary>
	private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
	/// <summary>
	/// Culture-aware comparer used with IgnoreCase for lookups, SWITCH, text criteria and database
	/// field names.
	/// </summary>
	private static readonly CompareInfo Compare = Turkish.CompareInfo;

	// The engine's functions that are wrapped: a call is looked at here first and otherwise handed on
	// unchanged.
	private static readonly (string Name, Kind Kind)[] Wrapped =
	[
		("VLOOKUP", Kind.Vertical),
		("HLOOKUP", Kind.Horizontal),
		("MATCH", Kind.Match),
		("TEXT", Kind.Text),
	];

	/// <summary>
	/// Lets the reflection calls reach the non-public instance and static members of ClosedXML's
	/// calc engine.
	/// </summary>
	private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

	/// <summary>
	/// Tells Before which search direction and argument layout a wrapped function uses. Text takes
	/// a separate path that only rewrites the format argument.
	/// </summary>
	private enum Kind { Vertical, Horizontal, Match, Text }

	// ClosedXML's calc engine types and members. Looked up once, on first use.
	private static Type? _anyValue = null;
	/// <summary>
	/// This field and the fields that follow are assigned in Prepare before any shim exists. Every
	/// later reflective conversion uses them without null checks.
	/// </summary>
	private static Type? _scalarValue = null;
	private static Type? _reference = null;

	/// <summary>
	/// Fills an out parameter, which is why the callers pass a two-slot argument array and read
	/// slot 0 afterwards.
	/// </summary>
	private static MethodInfo? _tryPickScalar = null;
	private static MethodInfo? _tryPickArea = null;
	/// <summary>
	/// The From overloads are chosen by parameter type, so one builds a reference value and the
	/// other builds an error value.
	/// </summary>
	private static MethodInfo? _anyFromReference = null;
	private static MethodInfo? _anyFromError = null;
	/// <summary>
	/// The implicit conversion from XLCellValue to the engine's scalar. It is paired with
	/// _scalarToAny to turn a cell value into an argument or an answer.
	/// </summary>
	private static MethodInfo? _scalarFromCell = null;
	private static MethodInfo? _scalarToAny = null;
	private static MethodInfo? _scalarToCell = null;

	/// <summary>
	/// Serialises Prepare and the writes to the function tables when several workbooks are patched
	/// at the same time.
	/// </summary>
	private static readonly object Gate = new();
	/// <summary>
	/// Indexed by shim id. Entries exist only for the wrapped functions; the slots for added
	/// functions stay null because those shims never forward.
	/// </summary>
	private static Delegate[]? _originals;
	/// <summary>
	/// Replacement definitions, in the same id order as _originals. Wrapped functions come first,
	/// then the added functions in the order of Extras.
	/// </summary>
	private static object[]? _replacements;
	/// <summary>
	/// Once set, every later Install returns without touching a table, so a failed setup is not
	/// retried for other workbooks.
	/// </summary>
	private static bool _failed;

	/// <summary>
	/// Cached on first use by Used. These reach the cell collection's recorded extent without
	/// walking the cells.
	/// </summary>
	private static PropertyInfo? _internals;
	private static PropertyInfo? _cellsCollection;
	private static PropertyInfo? _maxRow;
	private static PropertyInfo? _maxColumn;
	/// <summary>
	/// Cached on the first call to Before. It reads the Worksheet property of the engine's call
	/// context.
	/// </summary>
	private static PropertyInfo? _contextSheet;

	// The sheet the formula being calculated lies on. The engine itself does not pass it down.
	[ThreadStatic]
	private static IXLWorksheet? _sheet;

	/// <summary>
	/// Columns are name, minimum and maximum argument count, the Range flag and the evaluator.
	/// Prepare turns a true Range flag into the engine's Volatile flag. An entry's position in the
	/// combined Extras list, plus the count of wrapped functions, becomes its shim id.
	/// </summary>
	private static readonly (string Name, int Params, int Max, bool Range, Func<Arg[], object> Evaluate)[] Basic =
	[
		("IFS", 2, 254, false, Ifs),
		("SWITCH", 3, 254, false, Switch),
		("IFNA", 2, 2, false, a => (a[0].Scalar is { IsError: true } e && e.GetError() == XLError.NoValueAvailable) ? a[1].Raw! : a[0].Raw!),
		("XOR", 1, 254, false, a => Value(a.SelectMany(x => x.Values()).Where(v => v.IsBoolean || v.IsUnifiedNumber).Count(v => v.IsBoolean ? v.GetBoolean() : v.GetUnifiedNumber() != 0) % 2 == 1)),
		("CHOOSE", 2, 254, false, Choose),
		("XLOOKUP", 3, 6, false, XLookup),
		("LOOKUP", 2, 3, false, Lookup),

		// Functions that answer with a reference; they are recalculated every time.
		("INDIRECT", 1, 2, true, Indirect),
		("OFFSET", 3, 5, true, Offset),
		("ADDRESS", 2, 5, false, Address),
		("ISFORMULA", 1, 1, false, a => a[0].FirstCell is { } c ? Value(c.HasFormula) : Error(XLError.IncompatibleValue)),
		("FORMULATEXT", 1, 1, false, a => a[0].FirstCell is { HasFormula: true } c ? Value("=" + FormulaText.ToLocal(c.FormulaA1)) : Error(XLError.NoValueAvailable)),
		("AVERAGEIF", 2, 3, false, a => Conditional(a.Length == 3 ? a[2] : a[0], [(a[0], a[1])], Average)),
		("AVERAGEIFS", 3, 255, false, a => Conditional(a[0], Pairs(a, 1), Average)),
		("MAXIFS", 3, 255, false, a => Conditional(a[0], Pairs(a, 1), n => Value(n.Count == 0 ? 0 : n.Max()))),
		("MINIFS", 3, 255, false, a => Conditional(a[0], Pairs(a, 1), n => Value(n.Count == 0 ? 0 : n.Min()))),
		("SMALL", 2, 2, false, a => KthValue(a, ascending: true)),
		("RANK", 2, 3, false, a => Rank(a, average: false)),
		("RANK.EQ", 2, 3, false, a => Rank(a, average: false)),
		("RANK.AVG", 2, 3, false, a => Rank(a, average: true)),
		("MODE", 1, 254, false, Mode),
		("MODE.SNGL", 1, 254, false, Mode),
		("PERCENTILE", 2, 2, false, a => Percentile(a, exclusive: false)),
		("PERCENTILE.INC", 2, 2, false, a => Percentile(a, exclusive: false)),
		("PERCENTILE.EXC", 2, 2, false, a => Percentile(a, exclusive: true)),
		("QUARTILE", 2, 2, false, a => Quartile(a, exclusive: false)),
		("QUARTILE.INC", 2, 2, false, a => Quartile(a, exclusive: false)),
		("QUARTILE.EXC", 2, 2, false, a => Quartile(a, exclusive: true)),
		("CORREL", 2, 2, false, Correl),
		("PEARSON", 2, 2, false, Correl),
		("SLOPE", 2, 2, false, a => Regression(a, (slope, _) => slope)),
		("INTERCEPT", 2, 2, false, a => Regression(a, (_, intercept) => intercept)),
		("FORECAST", 3, 3, false, Forecast),
		("FORECAST.LINEAR", 3, 3, false, Forecast),
		("TRIMMEAN", 2, 2, false, TrimMean),
		("HARMEAN", 1, 255, false, a => { var n = Numbers(a); return n is { Count: > 0 } && n.All(x => x > 0) ? Value(n.Count / n.Sum(x => 1.0 / x)) : Error(XLError.NumberInvalid); }),
		("AVEDEV", 1, 255, false, a => { var n = Numbers(a); return n is { Count: > 0 } ? Value(n.Average(x => Math.Abs(x - n.Average()))) : Error(XLError.NumberInvalid); }),

		("PV", 3, 5, false, PresentValue),
		("NPV", 2, 255, false, NetPresentValue),
		("IRR", 1, 2, false, InternalRate),
		("RATE", 3, 6, false, Rate),
		("NPER", 3, 5, false, Periods),
		("TEXTBEFORE", 2, 3, false, a => TextAround(a, before: true)),
		("TEXTAFTER", 2, 3, false, a => TextAround(a, before: false)),
		("UNICHAR", 1, 1, false, a => Num(a[0]) is { } n && n >= 1 && n <= 1114111 ? Value(char.ConvertFromUtf32((int)n)) : Error(XLError.IncompatibleValue)),
		("UNICODE", 1, 1, false, a => Text(a[0]) is { Length: > 0 } t ? Value(char.ConvertToUtf32(t, 0)) : Error(XLError.IncompatibleValue)),
		("DEC2BIN", 1, 2, false, a => ToBase(a, 2)),
		("DEC2OCT", 1, 2, false, a => ToBase(a, 8)),
		("DEC2HEX", 1, 2, false, a => ToBase(a, 16)),
		("BIN2DEC", 1, 1, false, a => FromBase(a, 2)),
		("OCT2DEC", 1, 1, false, a => FromBase(a, 8)),
		("HEX2DEC", 1, 1, false, a => FromBase(a, 16)),
	];

	/// <summary>
	/// Joined after Basic in Extras. Reordering either table changes the ids, but Prepare and
	/// Install both compute ids from the same list, so they stay consistent within one run.
	/// </summary>
	private static readonly (string Name, int Params, int Max, bool Range, Func<Arg[], object> Evaluate)[] More =
	[
		("PPMT", 4, 6, false, a => Payment(a, true)),
		("CUMIPMT", 6, 6, false, a => Cumulative(a, false)),
		("CUMPRINC", 6, 6, false, a => Cumulative(a, true)),
		("SLN", 3, 3, false, a => Num(a[2]) is { } life && life != 0 ? Value((Arg0(a, 0) - Arg0(a, 1)) / life) : Error(XLError.DivisionByZero)),
		("SYD", 4, 4, false, a => SumOfYears(Arg0(a, 0), Arg0(a, 1), Arg0(a, 2), Arg0(a, 3))),
		("DB", 4, 5, false, a => DecliningBalance(Arg0(a, 0), Arg0(a, 1), Arg0(a, 2), Arg0(a, 3), Arg0(a, 4, 12))),
		("DDB", 4, 5, false, a => DoubleDeclining(Arg0(a, 0), Arg0(a, 1), Arg0(a, 2), Arg0(a, 3), Arg0(a, 4, 2))),
		("EFFECT", 2, 2, false, a => Arg0(a, 1) is >= 1 and var periods && Arg0(a, 0) > 0 ? Value(Math.Pow(1 + Arg0(a, 0) / Math.Floor(periods), Math.Floor(periods)) - 1) : Error(XLError.NumberInvalid)),
		("NOMINAL", 2, 2, false, a => Arg0(a, 1) is >= 1 and var periods && Arg0(a, 0) > 0 ? Value(Math.Floor(periods) * (Math.Pow(1 + Arg0(a, 0), 1 / Math.Floor(periods)) - 1)) : Error(XLError.NumberInvalid)),
		("XNPV", 3, 3, false, a => DatedFlows(a[1], a[2]) is { } flows ? Value(Xnpv(Arg0(a, 0), flows)) : Error(XLError.NumberInvalid)),
		("XIRR", 2, 3, false, a => DatedFlows(a[0], a[1]) is { } flows && Solve(r => Xnpv(r, flows), Arg0(a, 2, 0.1)) is { } rate ? Value(rate) : Error(XLError.NumberInvalid)),
		("MIRR", 3, 3, false, ModifiedRate),
		("FVSCHEDULE", 2, 2, false, a => Value(Numbers([a[1]]).Aggregate(Arg0(a, 0), (p, rate) => p * (1 + rate)))),
		("SHEET", 0, 1, false, SheetNumber),
		("SHEETS", 0, 1, false, a => Value(a.Length == 0 ? _sheet?.Workbook.Worksheets.Count ?? 1 : 1)),
		("AREAS", 1, 1, false, a => a[0].Area is not null ? Value(1) : Error(XLError.IncompatibleValue)),
		("CELL", 1, 2, true, CellInfo),
		("PERCENTRANK", 2, 3, false, a => PercentRank(a, exclusive: false)),
		("PERCENTRANK.INC", 2, 3, false, a => PercentRank(a, exclusive: false)),
		("PERCENTRANK.EXC", 2, 3, false, a => PercentRank(a, exclusive: true)),
		("NORM.DIST", 4, 4, false, a => NormDist(Arg0(a, 0), Arg0(a, 1), Arg0(a, 2), Bool(a[3]) is true)),
		("NORMDIST", 4, 4, false, a => NormDist(Arg0(a, 0), Arg0(a, 1), Arg0(a, 2), Bool(a[3]) is true)),
		("NORM.S.DIST", 2, 2, false, a => NormDist(Arg0(a, 0), 0, 1, Bool(a[1]) is true)),
		("NORMSDIST", 1, 1, false, a => NormDist(Arg0(a, 0), 0, 1, true)),
		("NORM.INV", 3, 3, false, a => NormInv(Arg0(a, 0), Arg0(a, 1), Arg0(a, 2))),
		("NORMINV", 3, 3, false, a => NormInv(Arg0(a, 0), Arg0(a, 1), Arg0(a, 2))),
		("NORM.S.INV", 1, 1, false, a => NormInv(Arg0(a, 0), 0, 1)),
		("NORMSINV", 1, 1, false, a => NormInv(Arg0(a, 0), 0, 1)),
		("STANDARDIZE", 3, 3, false, a => Arg0(a, 2) > 0 ? Value((Arg0(a, 0) - Arg0(a, 1)) / Arg0(a, 2)) : Error(XLError.NumberInvalid)),
		("CONFIDENCE", 3, 3, false, Confidence),
		("CONFIDENCE.NORM", 3, 3, false, Confidence),
		("POISSON", 3, 3, false, Poisson),
		("POISSON.DIST", 3, 3, false, Poisson),
		("EXPON.DIST", 3, 3, false, a => Arg0(a, 1) > 0 && Arg0(a, 0) >= 0 ? Value(Bool(a[2]) is true ? 1 - Math.Exp(-Arg0(a, 1) * Arg0(a, 0)) : Arg0(a, 1) * Math.Exp(-Arg0(a, 1) * Arg0(a, 0))) : Error(XLError.NumberInvalid)),
		("COVARIANCE.S", 2, 2, false, a => Covariance(a, sample: true)),
		("COVARIANCE.P", 2, 2, false, a => Covariance(a, sample: false)),
		("COVAR", 2, 2, false, a => Covariance(a, sample: false)),
		("RSQ", 2, 2, false, a =>
		{
			// Correl answers either a number in the engine's value type or an error. Only a
			// numeric answer is squared; an error is returned as it is.
			var r = Correl(a);
			return r.GetType() == _anyValue && Scalar(r) is { IsNumber: true } c ? Value(c.GetNumber() * c.GetNumber()) : r;
		}),
		("STEYX", 2, 2, false, Steyx),
		("SKEW", 1, 255, false, Skew),
		("KURT", 1, 255, false, Kurt),
		("PERMUT", 2, 2, false, a =>
		{
			// k is truncated by the cast and n is floored. For example, PERMUT(5, 2) multiplies 5
			// × 4 and gives 20.
			var n = Arg0(a, 0); var k = Arg0(a, 1);
			return k >= 0 && n >= k ? Value(Enumerable.Range(0, (int)k).Aggregate(1.0, (p, i) => p * (Math.Floor(n) - i))) : Error(XLError.NumberInvalid);
		}),
		("FLOOR.PRECISE", 1, 2, false, a => Precise(a, Math.Floor)),
		("CEILING.PRECISE", 1, 2, false, a => Precise(a, Math.Ceiling)),
		("ISO.CEILING", 1, 2, false, a => Precise(a, Math.Ceiling)),
		("SUMX2MY2", 2, 2, false, a => SumPairs(a, (x, y) => x * x - y * y)),
		("SUMX2PY2", 2, 2, false, a => SumPairs(a, (x, y) => x * x + y * y)),
		("SUMXMY2", 2, 2, false, a => SumPairs(a, (x, y) => (x - y) * (x - y))),
		("BITAND", 2, 2, false, a => Value((long)Arg0(a, 0) & (long)Arg0(a, 1))),
		("BITOR", 2, 2, false, a => Value((long)Arg0(a, 0) | (long)Arg0(a, 1))),
		("BITXOR", 2, 2, false, a => Value((long)Arg0(a, 0) ^ (long)Arg0(a, 1))),
		("DELTA", 1, 2, false, a => Value(Arg0(a, 0) == Arg0(a, 1) ? 1 : 0)),
		("GESTEP", 1, 2, false, a => Value(Arg0(a, 0) >= Arg0(a, 1) ? 1 : 0)),
		("WORKDAY.INTL", 2, 4, false, WorkdayIntl),
		("NETWORKDAYS.INTL", 2, 4, false, NetworkdaysIntl),
		("DSUM", 3, 3, false, a => Database(a, n => Value(n.Sum()))),
		("DAVERAGE", 3, 3, false, a => Database(a, n => n.Count == 0 ? Error(XLError.DivisionByZero) : Value(n.Average()))),
		("DCOUNT", 3, 3, false, a => Database(a, n => Value(n.Count))),
		("DMAX", 3, 3, false, a => Database(a, n => Value(n.Count == 0 ? 0 : n.Max()))),
		("DMIN", 3, 3, false, a => Database(a, n => Value(n.Count == 0 ? 0 : n.Min()))),
		("DPRODUCT", 3, 3, false, a => Database(a, n => Value(n.Count == 0 ? 0 : n.Aggregate(1.0, (p, x) => p * x)))),
		("DCOUNTA", 3, 3, false, a => Database(a, _ => Error(XLError.IncompatibleValue), countAll: true)),
		("DGET", 3, 3, false, a => Database(a, _ => Error(XLError.IncompatibleValue), single: true)),
		("VALUETOTEXT", 1, 2, false, a => a[0].Scalar is { } v ? Value(Arg0(a, 1) == 1 && v.IsText ? "\"" + v.GetText() + "\"" : Text(v)!) : Error(XLError.IncompatibleValue)),
		("ENCODEURL", 1, 1, false, a => Value(Uri.EscapeDataString(Text(a[0]) ?? ""))),
	];

	/// <summary>
	/// Patch the loaded workbook's calc engine. Safe to call more than once.
	/// </summary>
	public static void Install(XLWorkbook workbook)
	{
		// Any exception is recorded and disables further patching; the workbook stays usable with
		// ClosedXML's own functions.
		try
		{
			// Walks the private chain from the workbook to its engine, then to the engine's
			// visitor and parser, and from the parser to its AST factory.
			var engine = typeof(XLWorkbook).GetProperty("CalcEngine", Any)?.GetValue(workbook);
			var visitor = engine?.GetType().GetField("_visitor", Any)?.GetValue(engine);
			var parser = engine?.GetType().GetField("_parser", Any)?.GetValue(engine);
			var factory = parser?.GetType().GetFields(Any).FirstOrDefault(f => f.FieldType.Name == "AstFactory")?.GetValue(parser);

			// The visitor's function table and the factory's registry can be the same object.
			// Distinct then keeps it once, so it is patched once. Each table's inner _func
			// dictionary is what gets written.
			var tables = new object?[] { visitor?.GetType().GetField("_functions", Any)?.GetValue(visitor), factory?.GetType().GetField("_functionRegistry", Any)?.GetValue(factory) }
				.Where(r => r is not null)
				.Distinct()
				.Select(r => r!.GetType().GetField("_func", Any)?.GetValue(r) as IDictionary)
				.ToList();

			// If either table lacks its dictionary, nothing is patched, so the parser and the
			// evaluator never disagree about which functions exist.
			if (tables.Count == 0 || tables.Any(t => t is null))
				return;

			lock (Gate)
			{
				if (_failed)
					return;

				// Prepare runs only on the first successful Install. Later workbooks receive the
				// same replacement objects, whose saved originals come from the first workbook's
				// table.
				if (_replacements is null && !Prepare(tables[0]!))
				{
					_failed = true;
					return;
				}

				foreach (var table in tables)
				{
					// Overwrites each wrapped name with its shim definition. Running this again on
					// an already patched table writes the same objects back, so repeated calls
					// change nothing.
					for (var i = 0; i < Wrapped.Length; i++)
						table![Wrapped[i].Name] = _replacements![i];

					// Adds or overwrites each extra function name. The index offset matches the
					// ids given to the shims in Prepare.
					for (var i = 0; i < Extras.Length; i++)
						table![Extras[i].Name] = _replacements![Wrapped.Length + i];
				}
			}
		}
		catch (Exception ex)
		{
			// The failure flag is set after recording, so no workbook is patched in a
			// half-prepared state.
			Core.CrashReporter.Record(ex);
			_failed = true;
		}
	}

	/// <summary>
	/// Build the replacement for each wrapped function, once.
	/// </summary>
	private static bool Prepare(IDictionary table)
	{
		// Looks up engine types by full name. A missing type throws through the null-forgiving
		// operators, and Install catches that and disables patching.
		var xl = typeof(XLWorkbook).Assembly;
		_anyValue = xl.GetType("ClosedXML.Excel.CalcEngine.AnyValue")!;
		_scalarValue = xl.GetType("ClosedXML.Excel.CalcEngine.ScalarValue")!;
		_reference = xl.GetType("ClosedXML.Excel.CalcEngine.Reference")!;

		var definitionType = xl.GetType("ClosedXML.Excel.CalcEngine.FunctionDefinition")!;
		var functionType = xl.GetType("ClosedXML.Excel.CalcEngine.CalcEngineFunction")!;

		// The argument-conversion methods every later call depends on. They must be set before any
		// shim can run.
		_tryPickScalar = _anyValue.GetMethod("TryPickScalar", Any)!;
		_tryPickArea = _anyValue.GetMethod("TryPickArea", Any)!;
		_anyFromReference = _anyValue.GetMethod("From", Any, [_reference])!;
		_anyFromError = _anyValue.GetMethod("From", Any, [typeof(XLError)])!;
		// The conversion is found by its parameter type because the scalar type has several
		// implicit operators.
		_scalarFromCell = _scalarValue.GetMethods(Any).First(m => m.Name == "op_Implicit" && m.GetParameters()[0].ParameterType == typeof(XLCellValue));
		_scalarToAny = _scalarValue.GetMethod("ToAnyValue", Any)!;
		_scalarToCell = _scalarValue.GetMethod("ToCellValue", Any)!;

		var originals = new Delegate[Wrapped.Length + Extras.Length];
		var replacements = new object[Wrapped.Length + Extras.Length];

		for (var i = 0; i < Wrapped.Length; i++)
		{
			// A wrapped name missing from the table makes the whole preparation fail, so Install
			// marks it as failed rather than patching partially.
			if (table[Wrapped[i].Name] is not { } original)
				return false;

			// The engine's own delegate is kept so the shim can forward to it unchanged when
			// Before returns null.
			originals[i] = Field<Delegate>("_function", definitionType, original);

			var shim = BuildShim(functionType, i);
			// Builds a new definition that copies the original's parameter counts, flags, range
			// rules and marked parameters. Only the delegate is swapped, so parsing and argument
			// handling stay as the engine defines them.
			replacements[i] = Activator.CreateInstance(definitionType, Any, null, [
				definitionType.GetProperty("MinParams", Any)!.GetValue(original)!,
				definitionType.GetProperty("MaxParams", Any)!.GetValue(original)!,
				shim,
				Field<object>("_flags", definitionType, original),
				Field<object>("_allowRanges", definitionType, original),
				Field<object>("_markedParams", definitionType, original),
			], null)!;
		}

		var flagsEnum = xl.GetType("ClosedXML.Excel.CalcEngine.FunctionFlags");
		var allowRangeEnum = xl.GetType("ClosedXML.Excel.CalcEngine.AllowRange");

		for (var i = 0; i < Extras.Length; i++)
		{
			var (_, min, max, takesRange, _) = Extras[i];
			// Every added function gets the Range flag. The Volatile flag is added only where the
			// table's Range column is true, as it is for INDIRECT, OFFSET and CELL.
			var flags = (int)Enum.Parse(flagsEnum!, "Range") | (takesRange ? (int)Enum.Parse(flagsEnum!, "Volatile") : 0);

			// Added functions accept ranges for all parameters and mark none, so Before receives
			// references unevaluated and Arg decides how to read each one.
			replacements[Wrapped.Length + i] = Activator.CreateInstance(definitionType, Any, null, [
				min,
				max,
				BuildShim(functionType, Wrapped.Length + i),
				Enum.ToObject(flagsEnum!, flags),
				Enum.Parse(allowRangeEnum!, "All"),
				Array.Empty<int>(),
			], null)!;
		}

		// Both arrays are published together at the end. A failure midway leaves _replacements
		// null, and Install then treats the preparation as failed.
		_originals = originals;
		_replacements = replacements;
		return true;
	}

	/// <summary>
	/// A generated entry point for one formula function: hand the arguments to <see cref="Before"/>
	/// first, and when it answers null call ClosedXML's own function with them, so anything not handled
	/// here is calculated exactly as before.
	/// </summary>
	private static Delegate BuildShim(Type functionType, int id)
	{
		// The shim's signature is copied from the engine's delegate type: the call context, then
		// the arguments wrapper, returning the engine's value type.
		var invoke = functionType.GetMethod("Invoke")!;
		var contextType = invoke.GetParameters()[0].ParameterType;
		var argumentsType = invoke.GetParameters()[1].ParameterType;
		var argsType = _anyValue!.MakeArrayType();

		// skipVisibility is true so the generated IL can call the engine's non-public types and
		// this class's private Before.
		var method = new DynamicMethod("ZenmetixLookup" + id, invoke.ReturnType, [contextType, argumentsType], typeof(SheetFunctions).Module, true);
		var il = method.GetILGenerator();
		var arguments = il.DeclareLocal(argsType);
		var result = il.DeclareLocal(typeof(object));
		var forward = il.DefineLabel();

		// The arguments wrapper is loaded by address so its ToArray can be called on it directly.
		// The resulting array is what Before reads and edits.
		il.Emit(OpCodes.Ldarga_S, (byte)1);
		il.Emit(OpCodes.Call, argumentsType.GetMethod("ToArray")!);
		il.Emit(OpCodes.Stloc, arguments);

		il.Emit(OpCodes.Ldarg_0);
		il.Emit(OpCodes.Ldloc, arguments);
		// The id is baked into the IL as a constant. It is the only thing that tells one shim from
		// another.
		il.Emit(OpCodes.Ldc_I4, id);
		il.Emit(OpCodes.Call, typeof(SheetFunctions).GetMethod(nameof(Before), Any)!);
		il.Emit(OpCodes.Stloc, result);

		il.Emit(OpCodes.Ldloc, result);
		// A null answer from Before jumps to the forwarding code; anything else is the final
		// result.
		il.Emit(OpCodes.Brfalse, forward);
		il.Emit(OpCodes.Ldloc, result);
		// Before answers as object, so the result is converted back to the engine's value type
		// before returning.
		il.Emit(OpCodes.Unbox_Any, _anyValue!);
		il.Emit(OpCodes.Ret);

		il.MarkLabel(forward);
		// _originals is read when the shim runs, not when it is built, so it only has to be filled
		// before the first formula is calculated.
		il.Emit(OpCodes.Ldsfld, typeof(SheetFunctions).GetField(nameof(_originals), Any)!);
		il.Emit(OpCodes.Ldc_I4, id);
		il.Emit(OpCodes.Ldelem_Ref);
		il.Emit(OpCodes.Castclass, functionType);
		il.Emit(OpCodes.Ldarg_0);
		il.Emit(OpCodes.Ldloc, arguments);
		// A new arguments wrapper is built around the same array. Any rewrite Before made, such as
		// a converted TEXT format or a narrowed lookup range, therefore reaches the engine's
		// function.
		il.Emit(OpCodes.Newobj, argumentsType.GetConstructor([argsType])!);
		il.Emit(OpCodes.Callvirt, invoke);
		il.Emit(OpCodes.Ret);

		return method.CreateDelegate(functionType);
	}

	/// <summary>
	/// Work the formula out here where needed. Returns null to let the engine's own function answer.
	/// </summary>
	private static object? Before(object context, Array args, int id)
	{
		// Set on every call, before anything else, because added functions such as INDIRECT and
		// SHEET and the fallback in SheetOf read it. The field is per thread, so calculations on
		// different threads do not overwrite each other's sheet.
		_sheet = (IXLWorksheet)(_contextSheet ??= context.GetType().GetProperty("Worksheet", Any)!).GetValue(context)!;

		// Added functions never forward to the engine; CallExtra produces the answer, including an
		// error for anything it cannot handle.
		if (id >= Wrapped.Length)
			return CallExtra(id - Wrapped.Length, args);

		try
		{
			var kind = Wrapped[id].Kind;

			// TEXT(value, format): the format may be written with Turkish date letters and separators.
			// Rewrite it into the codes the engine reads and let the engine's own TEXT run over it.
			if (kind == Kind.Text)
			{
				// Only a text format is rewritten, in place in slot 1. The engine's TEXT then runs
				// on the converted code.
				if (args.Length >= 2 && Scalar(args.GetValue(1)!) is { IsText: true } fmt)
					args.SetValue(_scalarToAny!.Invoke(_scalarFromCell!.Invoke(null, [(XLCellValue)TurkishFormatCode(fmt.GetText())]), null), 1);

				return null;
			}

			// Lookups are handled here only when the table argument is a real range. Arrays and
			// scalars go straight to the engine.
			if (args.Length < 2 || Area(args.GetValue(1)!) is not { } area)
				return null;

			var ws = SheetOf(area);
			var firstRow = area.FirstAddress.RowNumber;
			var lastRow = area.LastAddress.RowNumber;
			var firstColumn = area.FirstAddress.ColumnNumber;
			var lastColumn = area.LastAddress.ColumnNumber;

			var (usedRows, usedColumns) = Used(ws);

			// VLOOKUP, and MATCH over one column, search down the rows; HLOOKUP and MATCH over a row
			// search across the columns.
			var column = kind == Kind.Vertical || (kind == Kind.Match && firstColumn == lastColumn);

			// Only the searched dimension is cut. For example, VLOOKUP over A1:C1048576 on a sheet
			// whose last used row is 200 gives widenRow 200, so the engine receives A1:C200. The
			// Math.Max keeps at least the first row when the sheet's used part ends above the
			// range.
			var widenRow = column ? Math.Max(firstRow, Math.Min(lastRow, usedRows)) : lastRow;
			var widenColumn = column ? lastColumn : Math.Max(firstColumn, Math.Min(lastColumn, usedColumns));

			// The range is cut back, along the search, to what the sheet actually uses, so the engine
			// does not walk empty cells.
			if (widenRow != lastRow || widenColumn != lastColumn)
			{
				// The narrowed range replaces argument 1 even when the search itself is left to
				// the engine, so the engine also scans fewer cells.
				var widened = ws.Ranges(ws.Range(firstRow, firstColumn, widenRow, widenColumn).RangeAddress.ToStringRelative());
				args.SetValue(_anyFromReference!.Invoke(null, [Activator.CreateInstance(_reference!, [widened])!]), 1);
				lastRow = widenRow;
				lastColumn = widenColumn;
			}

			if (Scalar(args.GetValue(0)!) is not { IsText: true } criterion || !NeedsOwnSearch(criterion.GetText()))
				return null;

			var needle = criterion.GetText();

			if (kind == Kind.Match)
			{
				// Only exact matching (match type 0) is handled. The value is truncated, so 0.7
				// also counts as 0; a missing or non-numeric type goes to the engine.
				if (args.Length < 3 || Scalar(args.GetValue(2)!) is not { IsNumber: true } k2 || Math.Truncate(k2.GetNumber()) != 0)
					return null;

				// A column or row range matches along itself; a true 2-D area is left to the engine.
				if (firstRow != lastRow && firstColumn != lastColumn)
					return null;

				// The answer is the 1-based position from the start of the range. For example, a
				// match in row 7 of a column range starting at row 5 gives 3.
				foreach (var cell in TextCells(ws, firstRow, firstColumn, lastRow, lastColumn))
					if (Matches(cell.Value.GetText(), needle))
						return Result((double)(column ? cell.Address.RowNumber - firstRow + 1 : cell.Address.ColumnNumber - firstColumn + 1));

				// No text cell matched, so the answer is #N/A without asking the engine.
				return Error(XLError.NoValueAvailable);
			}

			if (args.Length < 3 || Scalar(args.GetValue(2)!) is not { IsNumber: true } index)
				return null;

			if (args.Length < 4 || Scalar(args.GetValue(3)!) is not { } range)
				return null;

			// Handled only when the fourth argument is present and is blank, FALSE or 0.
			// Approximate lookups and an omitted fourth argument go to the engine.
			if (!range.IsBlank && (range.IsBoolean ? range.GetBoolean() : !range.IsNumber || range.GetNumber() != 0))
				return null;

			// Converts the 1-based column or row index to an offset. Index 1 gives offset 0, the
			// search column or row itself; index 0 or below gives #VALUE!.
			var n = (int)Math.Truncate(index.GetNumber()) - 1;

			if (n < 0)
				return Error(XLError.IncompatibleValue);

			// The bound check uses the range as written, not the narrowed one. Narrowing only
			// shortens the search direction, so the width being checked is unchanged.
			if (n > (kind == Kind.Vertical ? area.LastAddress.ColumnNumber - firstColumn : area.LastAddress.RowNumber - firstRow))
				return Error(XLError.CellReference);

			// VLOOKUP searches only the first column and HLOOKUP only the first row. Only text
			// cells are scanned because the criterion is text.
			var cells = kind == Kind.Vertical
				? TextCells(ws, firstRow, firstColumn, lastRow, firstColumn)
				: TextCells(ws, firstRow, firstColumn, firstRow, lastColumn);

			// The first match wins, and ends the search, exactly as the engine does.
			foreach (var cell in cells)
				if (Matches(cell.Value.GetText(), needle))
					return Result(kind == Kind.Vertical ? ws.Cell(cell.Address.RowNumber, firstColumn + n).Value : ws.Cell(firstRow + n, cell.Address.ColumnNumber).Value);

			return Error(XLError.NoValueAvailable);
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			// Any failure here returns null, so the engine calculates the call with the arguments
			// as they now stand.
			return null;
		}
	}

	/// <summary>
	/// Cells with contents whose value is text. Blank, numeric and error cells cannot match a text
	/// criterion and are skipped.
	/// </summary>
	private static IEnumerable<IXLCell> TextCells(IXLWorksheet ws, int firstRow, int firstColumn, int lastRow, int lastColumn)
		=> ws.Range(firstRow, firstColumn, lastRow, lastColumn)
			.CellsUsed(XLCellsUsedOptions.Contents)
			.Where(c => c.Value.IsText);

	/// <summary>
	/// Only wildcards and the Turkish I's need this build's own comparison.
	/// </summary>
	private static bool NeedsOwnSearch(string text)
		=> text.AsSpan().IndexOfAny("*?~Iıİi") >= 0;

	/// <summary>
	/// Rewrite a format code written with Turkish date letters (G day, A month, S hour) into the engine's
	/// codes, and swap the thousands and decimal separators. Letters are rewritten only when the code holds
	/// a Turkish day or month letter and no AM/PM. A quoted literal is left alone; a '\' keeps the next
	/// character literal.
	/// </summary>
	internal static string TurkishFormatCode(string code)
	{
		// Letters are translated only if the code has an unquoted A or G in some case and no AM/PM. For
		// example, "GG.AA.YYYY" becomes "dd.mm.YYYY", while "#.##0,00" gets its separators swapped
		// to "#,##0.00". D or d is rewritten to m because Turkish writes minutes that way; an
		// English "d" is only safe when the code has no A or G.
		var prefix = code.Split('"').Where((_, i) => i % 2 == 0).SelectMany(s => s).Any(ch => ch is 'A' or 'G' or 'a' or 'g')
			&& !code.Contains("AM/PM", StringComparison.OrdinalIgnoreCase);

		// If prefix is true, a '.' stays as the date separator; otherwise it becomes the decimal
		// comma's counterpart. A ',' always becomes '.'. For example, "#.##0,00" has no day or
		// month letter, so the separators swap to "#,##0.00".
		var sb = new StringBuilder(code.Length);
		var quoted = false;

		for (var i = 0; i < code.Length; i++)
		{
			var ch = code[i];

			if (ch == '"')
			{
				// A double quote toggles literal mode and is copied, so "GG" inside quotes
				// survives unchanged.
				quoted = !quoted;
				sb.Append(ch);
			}
			else if (quoted)
			{
				sb.Append(ch);
			}
			else if (ch is '\\' && i + 1 < code.Length)
			{
				// A backslash and the character after it are copied together and the index skips
				// past both. A trailing backslash falls through to the general case.
				sb.Append(ch).Append(code[++i]);
			}
			else
			{
				// S maps to h only under prefix, so a format without Turkish day or month letters
				// keeps any s unchanged as seconds.
				sb.Append(ch switch
				{
					',' => '.',
					'.' => prefix ? '.' : ',',
					'G' or 'g' when prefix => 'd',
					'A' or 'a' when prefix => 'm',
					'S' or 's' when prefix => 'h',
					'D' or 'd' when prefix => 'm',
					_ => ch,
				});
			}
		}

		return sb.ToString();
	}

	/// <summary>
	/// Excel's wildcards, compared in Turkish without regard to case: '*' any run, '?' one character, and
	/// '~' makes the next wildcard or '~' literal.
	/// </summary>
	public static bool Matches(string value, string pattern)
	{
		// Without wildcards, a culture comparison that ignores case decides, using Turkish casing
		// rules.
		if (pattern.IndexOfAny(['*', '?', '~']) < 0)
			return Compare.Compare(value, pattern, CompareOptions.IgnoreCase) == 0;

		// With wildcards, both sides are uppercased with Turkish rules and then compared character
		// by character. For example, "istanbul" becomes "İSTANBUL" and matches the pattern "İST*".
		var candidate = value.ToUpper(Turkish);
		var wanted = pattern.ToUpper(Turkish);

		return WildcardMatch(candidate, 0, wanted, 0);
	}

	private static bool WildcardMatch(string text, int ti, string glob, int gi)
	{
		while (gi < glob.Length)
		{
			var c = glob[gi];

			// A run of stars is collapsed first. A trailing star matches whatever text is left;
			// otherwise every start position from ti to the end is tried recursively.
			if (c == '*')
			{
				while (gi < glob.Length && glob[gi] == '*')
					gi++;

				if (gi == glob.Length)
					return true;

				// k can equal text.Length, so a star may match an empty tail and let the rest of
				// the pattern be checked against empty text.
				for (var k = ti; k <= text.Length; k++)
					if (WildcardMatch(text, k, glob, gi))
						return true;

				return false;
			}

			// The text ran out while the pattern still needs a character, so there is no match.
			if (ti >= text.Length)
				return false;

			if (c == '?')
			{
				ti++;
				gi++;
			}
			else
			{
				// '~' escapes only a following '*', '?' or '~'. Otherwise the tilde is compared as
				// an ordinary character, so "a~b" matches only the text "A~B".
				var literal = c == '~' && gi + 1 < glob.Length && glob[gi + 1] is '*' or '?' or '~';

				if (literal)
					c = glob[++gi];

				if (text[ti] != c)
					return false;

				ti++;
				gi++;
			}
		}

		// The pattern is used up; a match also needs the text to be used up, so "AB" does not
		// match the pattern "A".
		return ti == text.Length;
	}

	/// <summary>
	/// The extent of what the sheet actually holds: its last used row and last used column.
	/// </summary>
	private static (int Rows, int Columns) Used(IXLWorksheet ws)
	{
		// The document model records these as cells are written, so a sheet's extent is one property
		// read rather than an enumeration of every cell it holds. Only when the model does not expose
		// them does the extent get computed the slow way.
		try
		{
			// Each property is looked up once and cached. The ??= checks mean a failed lookup is
			// retried on the next call.
			_internals ??= ws.GetType().GetProperty("Internals", Any);

			var internals = _internals?.GetValue(ws);

			_cellsCollection ??= internals?.GetType().GetProperty("CellsCollection", Any);

			var cells = _cellsCollection?.GetValue(internals);

			_maxRow ??= cells?.GetType().GetProperty("MaxRowUsed", Any);
			_maxColumn ??= cells?.GetType().GetProperty("MaxColumnUsed", Any);

			// Both values must be ints for the fast path. They are raised to at least 1, so an
			// empty sheet reports one row and one column.
			if (_maxRow?.GetValue(cells) is int r && _maxColumn?.GetValue(cells) is int c)
				return (Math.Max(1, r), Math.Max(1, c));
		}
		catch (TargetInvocationException)
		{
		}

		// The slow path enumerates used cells. A sheet with nothing in it gives (1, 1), the same
		// as the fast path.
		var cell = ws.LastCellUsed(XLCellsUsedOptions.All);
		return cell is null ? (1, 1) : (cell.Address.RowNumber, ws.LastColumnUsed(XLCellsUsedOptions.All)?.ColumnNumber() ?? 1);
	}

	/// <summary>
	/// A range without its own sheet falls back to the formula's sheet. If neither is known it
	/// throws, and the caller's catch turns that into a fallback or an error.
	/// </summary>
	private static IXLWorksheet SheetOf(IXLRangeAddress area)
		=> area.Worksheet ?? _sheet ?? throw new InvalidOperationException("Formülün sayfası bulunamadı.");

	/// <summary>
	/// TryPickArea writes the area into slot 0 of its argument array when it succeeds.
	/// </summary>
	private static IXLRangeAddress? Area(object anyValue)
	{
		var args = new object?[2];
		return _tryPickArea!.Invoke(anyValue, args) is true ? args[0] as IXLRangeAddress : null;
	}

	/// <summary>
	/// Answers the value of a scalar argument or of a single-cell reference. A reference such as A1
	/// therefore reads as the cell's value, while multi-cell areas and arrays give null.
	/// </summary>
	private static XLCellValue? Scalar(object anyValue)
	{
		var args = new object?[2];
		if (_tryPickScalar!.Invoke(anyValue, args) is true)
			return (XLCellValue)_scalarToCell!.Invoke(args[0], null)!;

		if (Area(anyValue) is { } area && area.FirstAddress.RowNumber == area.LastAddress.RowNumber && area.FirstAddress.ColumnNumber == area.LastAddress.ColumnNumber)
			return SheetOf(area).Cell(area.FirstAddress.RowNumber, area.FirstAddress.ColumnNumber).Value;

		return null;
	}

	/// <summary>
	/// An error cell value becomes an engine error value; any other value is converted to the
	/// engine's scalar, then to its value type.
	/// </summary>
	private static object Result(XLCellValue value)
		=> value.IsError ? Error(value.GetError()) : _scalarToAny!.Invoke(_scalarFromCell!.Invoke(null, [value]), null)!;

	private static object Error(XLError error)
		=> _anyFromError!.Invoke(null, [error])!;

	// The functions this build adds, in one list.
	private static (string Name, int Params, int Max, bool Range, Func<Arg[], object> Evaluate)[] Extras
		=> _extras ??= [.. Basic, .. More];

	/// <summary>
	/// Built once, on first use. Prepare and Install both index into this same array, so an entry's
	/// position is stable for the life of the process.
	/// </summary>
	private static (string Name, int Params, int Max, bool Range, Func<Arg[], object> Evaluate)[]? _extras;

	/// <summary>
	/// One of this build's own functions: gather its arguments, then work it out. Anything that does not
	/// fit the arguments one expects is simply an error, the way ClosedXML's own functions answer it.
	/// </summary>
	private static object CallExtra(int index, Array args)
	{
		// Any exception during gathering or evaluation becomes #VALUE!, so a malformed argument
		// never reaches the engine as an exception.
		try
		{
			var gathered = new Arg[args.Length];

			for (var i = 0; i < args.Length; i++)
				gathered[i] = new Arg(args.GetValue(i));

			// Evaluators may answer in the engine's value type, such as an error or an argument
			// passed through, or as a plain double, string or bool. Each is converted here; any
			// other type becomes #VALUE!.
			return Extras[index].Evaluate(gathered) switch
			{
				var answer when answer.GetType() == _anyValue => answer,
				double n => Value(n),
				string s => Value(s),
				bool b => Value(b),
				_ => Error(XLError.IncompatibleValue),
			};
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			return Error(XLError.IncompatibleValue);
		}
	}

	/// <summary>
	/// A ClosedXML argument, whose value and area are each read at most once.
	/// </summary>
	private sealed class Arg(object? raw)
	{
		/// <summary>
		/// _scalarRead lets a null result be cached too, so a multi-cell argument is not
		/// re-examined on every access.
		/// </summary>
		private XLCellValue? _scalar;
		private bool _scalarRead;
		private Grid? _grid;

		public object? Raw { get; } = raw;

		/// <summary>
		/// The tuple assignment stores both fields in one expression and yields the stored scalar.
		/// </summary>
		public XLCellValue? Scalar => _scalarRead ? _scalar : (_scalar = SheetFunctions.Scalar(Raw!), _scalarRead = true).Item1;

		/// <summary>
		/// Not cached: each access repeats the reflective area lookup.
		/// </summary>
		public IXLRangeAddress? Area => SheetFunctions.Area(Raw!);

		/// <summary>
		/// The top-left cell of a reference argument; null for values that are not references.
		/// </summary>
		public IXLCell? FirstCell => Area is { } a ? SheetOf(a).Cell(a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber) : null;

		/// <summary>
		/// Built on first use from the raw argument and its scalar, then reused by every later
		/// access.
		/// </summary>
		public Grid Grid => _grid ??= MakeGrid(Raw!, Scalar);

		/// <summary>
		/// Only the rows the sheet uses are yielded, so a whole-column range does not produce a
		/// million trailing blanks.
		/// </summary>
		public IEnumerable<XLCellValue> Values() => Grid.All();
	}

	/// <summary>
	/// Values in row order, with what the sheet never stored once (everything below <see cref="UsedRows"/>)
	/// handed back as a single shared blank.
	/// </summary>
	private sealed class Grid(int rows, int columns, int usedRows, Func<int, int, XLCellValue> get)
	{
		public int Rows { get; } = rows;
		public int Columns { get; } = columns;
		/// <summary>
		/// Capped at Rows. MakeGrid passes 0 when the area starts below the last used row, and then
		/// every cell reads as blank.
		/// </summary>
		public int UsedRows { get; } = Math.Min(rows, usedRows);

		/// <summary>
		/// Rows past UsedRows return the shared blank without touching the sheet.
		/// </summary>
		public XLCellValue this[int row, int column]
			=> row < UsedRows ? get(row, column) : Blank.Value;

		/// <summary>
		/// Skips the unused tail entirely, so counts and positions taken from All cover only the
		/// used rows. NumberPairs and DatedFlows rely on this when they line up two ranges.
		/// </summary>
		public IEnumerable<XLCellValue> All()
		{
			for (var r = 0; r < UsedRows; r++)
				for (var c = 0; c < Columns; c++)
					yield return get(r, c);
		}

		/// <summary>
		/// A single row is read across its columns. Any other shape is read down its first column,
		/// including 2-D grids.
		/// </summary>
		public XLCellValue At(int index) => Rows == 1 ? this[0, index] : this[index, 0];

		public int Length => Rows == 1 ? Columns : Rows;

		public bool IsVector => Rows == 1 || Columns == 1;
	}

	/// <summary>
	/// Gives a uniform rows-by-columns view of a reference, an array or a single value.
	/// </summary>
	private static Grid MakeGrid(object raw, XLCellValue? scalar)
	{
		if (Area(raw) is { } area)
		{
			var ws = SheetOf(area);
			var r0 = area.FirstAddress.RowNumber;
			var c0 = area.FirstAddress.ColumnNumber;
			var rows = area.LastAddress.RowNumber - r0 + 1;
			var columns = area.LastAddress.ColumnNumber - c0 + 1;
			var used = Used(ws).Rows;

			// The used row count is made relative to the area's first row. For example, an area
			// starting at row 5 on a sheet used to row 20 has 16 used rows.
			return new(rows, columns, Math.Max(0, used - r0 + 1), (r, c) => ws.Cell(r0 + r, c0 + c).Value);
		}

		// The array picker is resolved on first use because Prepare does not look it up.
		_tryPickArray ??= _anyValue!.GetMethod("TryPickArray", Any);
		var args = new object?[1];

		if (_tryPickArray?.Invoke(raw, args) is true && args[0] is { } array)
		{
			// Which concrete array class holds the data is only known at run time.
			_arrayType ??= array.GetType().BaseType?.Name == "Array" ? array.GetType().BaseType : array.GetType();

			var arrayType = array.GetType();
			var width = arrayType.GetProperty("Width", Any);
			var height = arrayType.GetProperty("Height", Any);
			// The array's item accessor is taken to be its first property with two index
			// parameters, row then column.
			var item = arrayType.GetProperties(Any).First(p => p.GetIndexParameters().Length == 2);
			var columns = (int)width!.GetValue(array)!;
			var rows = (int)height!.GetValue(array)!;

			// Arrays are fully populated, so every row counts as used.
			return new(rows, columns, rows, (r, c) => (XLCellValue)_scalarToCell!.Invoke(item.GetValue(array, [r, c]), null)!);
		}

		// Anything else is a single value.
		var value = scalar ?? (XLCellValue)Blank.Value;
		// Anything that is neither an area nor an array is a 1×1 grid holding the scalar, or a
		// blank when there was none.
		return new(1, 1, 1, (_, _) => value);
	}

	private static Type? _arrayType;
	private static MethodInfo? _tryPickArray;
	private static PropertyInfo? _arrayItem;

	/// <summary>
	/// Null when the argument has no single value, such as a multi-cell range.
	/// </summary>
	private static double? Num(Arg arg) => arg.Scalar is { } cell ? Num(cell) : null;

	private static double? Num(XLCellValue v)
	{
		// Numbers count as themselves, logicals as 1 or 0 and blanks as 0, so Arg0 and the numeric
		// tests accept them directly.
		if (v.IsUnifiedNumber)
			return v.GetUnifiedNumber();

		if (v.IsBoolean)
			return v.GetBoolean() ? 1 : 0;

		if (v.IsBlank)
			return 0;

		// Text is parsed as a Turkish number first, where '.' groups thousands and ',' marks
		// decimals, so "1.234,5" gives 1234.5. Only if that fails is invariant parsing tried.
		if (v.IsText && (double.TryParse(v.GetText(), NumberStyles.Float | NumberStyles.AllowThousands, Turkish, out var tr)
			|| double.TryParse(v.GetText(), NumberStyles.Float, CultureInfo.InvariantCulture, out tr)))
			return tr;

		return null;
	}

	private static string? Text(Arg arg) => arg.Scalar is { } cell ? Text(cell) : null;

	/// <summary>
	/// Logicals render as the Turkish words for true and false, and numbers with invariant
	/// formatting, so 2.5 becomes "2.5".
	/// </summary>
	private static string? Text(XLCellValue v) => v.IsBlank ? "" : v.IsBoolean ? (v.GetBoolean() ? "DOĞRU" : "YANLIŞ") : v.IsUnifiedNumber ? v.GetUnifiedNumber().ToString(CultureInfo.InvariantCulture) : v.IsText ? v.GetText() : v.ToString();

	/// <summary>
	/// Logicals are taken directly, and numbers and numeric text are true when non-zero. Other text
	/// gives null, which callers treat as neither true nor false.
	/// </summary>
	private static bool? Bool(Arg arg)
		=> arg.Scalar is not { } v ? null : v.IsBoolean ? v.GetBoolean() : Num(v) is { } n ? n != 0 : null;

	/// <summary>
	/// Numbers in argument order, with text and logicals in a range passed over the way SUM passes
	/// them.
	/// </summary>
	private static List<double> Numbers(IEnumerable<Arg> args)
	{
		// Range or multi-cell arguments add only their numeric cells, skipping text and logicals.
		// A single value goes through Num, so TRUE adds 1, a blank adds 0 and "5" adds 5, while
		// unparseable text adds nothing.
		var numbers = new List<double>();

		foreach (var arg in args)
			if (arg.Area is not null || arg.Grid.Rows * arg.Grid.Columns > 1)
				numbers.AddRange(arg.Values().Where(v => v.IsUnifiedNumber).Select(v => v.GetUnifiedNumber()));
			else if (Num(arg) is { } n)
				numbers.Add(n);

		return numbers;
	}

	/// <summary>
	/// NaN and infinities become #NUM!, and negative zero is normalised to 0 so it never shows as
	/// -0.
	/// </summary>
	private static object Value(double number)
		=> double.IsNaN(number) || double.IsInfinity(number) ? Error(XLError.NumberInvalid) : Result(number == 0 ? 0 : number);

	private static object Value(string text) => Result(text);

	private static object Value(bool logical) => Result(logical);

	/// <summary>
	/// The first error among the values, or null when there is none.
	/// </summary>
	private static XLError? FirstError(IEnumerable<XLCellValue> values)
		=> values.FirstOrDefault(v => v.IsError) is { IsError: true } e ? e.GetError() : null;

	// ---- tests and lookups ------------------------------------------------

	private static object Ifs(Arg[] a)
	{
		// Conditions are tested in pairs. An error in a condition is returned at once, and an
		// unpaired trailing argument is ignored.
		for (var i = 0; i + 1 < a.Length; i += 2)
		{
			if (a[i].Scalar is { IsError: true } e)
				return Error(e.GetError());

			if (Bool(a[i]) == true)
				return a[i + 1].Raw!;
		}

		// No condition was true, so the answer is #N/A.
		return Error(XLError.NoValueAvailable);
	}

	private static object Switch(Arg[] a)
	{
		if (a[0].Scalar is not { } wanted)
			return Error(XLError.IncompatibleValue);

		if (wanted.IsError)
			return Error(wanted.GetError());

		// i is kept outside the loop so it points at the leftover argument afterwards. SWITCH(x,
		// 1, "a", 2, "b", "z") has 6 arguments and ends with i = 5, the default "z". With 5
		// arguments it ends with i = 5, which is past the end, so the answer is #N/A.
		var i = 1;
		for (; i + 1 < a.Length; i += 2)
			if (a[i].Scalar is { } candidate && SameValue(wanted, candidate))
				return a[i + 1].Raw!;

		return i < a.Length ? a[i].Raw! : Error(XLError.NoValueAvailable);
	}

	/// <summary>
	/// The index is truncated, so CHOOSE(2.9, a, b, c) picks b. It must lie from 1 to the number of
	/// choices.
	/// </summary>
	private static object Choose(Arg[] a)
		=> Num(a[0]) is { } n && (int)n >= 1 && (int)n < a.Length ? a[(int)n].Raw! : Error(XLError.IncompatibleValue);

	/// <summary>
	/// Numbers are equal within a relative tolerance of 1e-12, scaled by at least 1. Text compares
	/// in Turkish without case. Values of different kinds never match, except two blanks.
	/// </summary>
	private static bool SameValue(XLCellValue x, XLCellValue y)
		=> x.IsUnifiedNumber && y.IsUnifiedNumber ? Math.Abs(x.GetUnifiedNumber() - y.GetUnifiedNumber()) < 1e-12 * Math.Max(1, Math.Abs(x.GetUnifiedNumber())) :
		   x.IsText && y.IsText ? Compare.Compare(x.GetText(), y.GetText(), CompareOptions.IgnoreCase) == 0 :
		   x.IsBoolean && y.IsBoolean ? x.GetBoolean() == y.GetBoolean() : x.IsBlank && y.IsBlank;

	private static object XLookup(Arg[] a)
	{
		if (a[0].Scalar is not { } needle)
			return Error(XLError.IncompatibleValue);

		var lookup = a[1].Grid;
		var result = a[2].Grid;

		if (!lookup.IsVector)
			return Error(XLError.IncompatibleValue);

		// Match mode defaults to 0, exact, and search mode defaults to 1, first to last. Search
		// modes -1 and -2 both scan from the last entry backwards.
		var match = a.Length > 4 && Num(a[4]) is { } m ? (int)m : 0;
		var mode = a.Length > 5 && Num(a[5]) is { } s ? (int)s : 1;
		var count = lookup.Rows == 1 ? lookup.Columns : lookup.Rows;
		var found = -1;
		var best = double.MaxValue;
		var descending = mode is -2 or -1;

		for (var i = 0; i < count; i++)
		{
			var pos = descending ? count - 1 - i : i;
			var probe = lookup.At(pos);

			// Match mode 2 uses wildcard matching and needs text on both sides; every other mode
			// first tests for an exact match with SameValue. An exact match stops the scan even
			// when a nearer approximate candidate was already recorded.
			if (match == 2 ? probe.IsText && needle.IsText && Matches(probe.GetText(), needle.GetText()) : SameValue(probe, needle))
			{
				found = pos;
				break;
			}

			// Match mode -1 takes the next smaller number, 1 the next larger one: the nearest value on
			// that side of the wanted one.
			if ((match is -1 or 1) && probe.IsUnifiedNumber && needle.IsUnifiedNumber)
			{
				// gap is positive only on the requested side. For a needle of 25 over 10, 20, 30
				// with mode -1, the gaps are 15, 5 and -5, so 20 at position 1 wins.
				var gap = (probe.GetUnifiedNumber() - needle.GetUnifiedNumber()) * match;
				if (gap > 0 && gap < best)
				{
					best = gap;
					found = pos;
				}
			}
		}

		// Without a match, a non-blank fourth argument is returned as given; otherwise the answer
		// is #N/A.
		if (found < 0)
			return a.Length > 3 && a[3].Scalar is not { IsBlank: true } ? a[3].Raw! : Error(XLError.NoValueAvailable);

		// A vertical lookup range returns from the result's rows. A horizontal one returns from
		// its columns.
		var returnColumn = lookup.Rows > 1 || (lookup.Columns == 1 && result.Rows > 1);

		// When the result range is wider than one across the return direction, a reference to the
		// whole matching row or column slice is returned instead of one value.
		if (a[2].Area is { } resultArea && (returnColumn ? result.Columns > 1 : result.Rows > 1))
		{
			var ws = SheetOf(resultArea);
			var r0 = resultArea.FirstAddress.RowNumber;
			var c0 = resultArea.FirstAddress.ColumnNumber;

			return returnColumn
				? ReferenceTo(ws, r0 + found, c0, r0 + found, resultArea.LastAddress.ColumnNumber)
				: ReferenceTo(ws, r0, c0 + found, resultArea.LastAddress.RowNumber, c0 + found);
		}

		return Result(returnColumn ? result[found, 0] : result[0, found]);
	}

	private static object Lookup(Arg[] a)
	{
		// Approximate LOOKUP keeps the last position whose value is not above the needle. It does
		// not stop early, so it finds the right entry only on data sorted ascending.
		if (a[0].Scalar is not { } needle)
			return Error(XLError.IncompatibleValue);

		var lookup = a[1].Grid;
		// With two arguments, a vector lookup range is also the result range. A 2-D range instead
		// uses the legacy form: search the first column, answer from the last.
		var result = a.Length > 2 ? a[2].Grid : lookup.IsVector ? lookup : null;
		var legacy = a.Length == 2 && !lookup.IsVector;
		var count = lookup.IsVector ? lookup.Length : lookup.Rows;
		var found = -1;

		for (var i = 0; i < count; i++)
		{
			var probe = lookup.IsVector ? lookup.At(i) : lookup[i, 0];

			// Numbers compare with numbers and text with text, in Turkish without case. Mixed
			// kinds are skipped.
			if (probe.IsUnifiedNumber && needle.IsUnifiedNumber ? probe.GetUnifiedNumber() <= needle.GetUnifiedNumber() :
				probe.IsText && needle.IsText && Compare.Compare(probe.GetText(), needle.GetText(), CompareOptions.IgnoreCase) <= 0)
				found = i;
		}

		if (found < 0)
			return Error(XLError.NoValueAvailable);

		if (legacy)
			return Result(lookup[found, lookup.Columns - 1]);

		return Result(result!.IsVector ? result.At(found) : result[found, 0]);
	}

	// ---- references -------------------------------------------------------

	/// <summary>
	/// INDIRECT: the reference a text names, on this sheet or another one, or a defined name.
	/// </summary>
	private static object Indirect(Arg[] a)
	{
		// INDIRECT needs the formula's sheet, which Before set, both to resolve unqualified
		// addresses and to reach the workbook.
		if (Text(a[0]) is not { Length: > 0 } text || _sheet is null)
			return Error(XLError.CellReference);

		// R1C1 style references are not read by this build.
		if (a.Length > 1 && Bool(a[1]) is false)
			return Error(XLError.CellReference);

		var workbook = _sheet.Workbook;
		var sheet = _sheet;
		var address = text.Trim();

		// Splits on the last '!', so only the text before it names the sheet. For "'Q
		// ''1'''!$B$2", the outer quotes are trimmed and doubled quotes undone, giving sheet Q '1'
		// and address B2.
		if (address.LastIndexOf('!') is > 0 and var split)
		{
			var name = address[..split].Trim('\'').Replace("''", "'");

			if (!workbook.TryGetWorksheet(name, out sheet!))
				return Error(XLError.CellReference);

			address = address[(split + 1)..];
		}

		// Dollar signs are dropped because the range is rebuilt by ReferenceTo and absoluteness
		// does not matter to the result.
		address = address.Replace("$", "");

		IXLRange? range = null;

		try
		{
			// Text that ClosedXML cannot parse as an address throws, and the catch then tries it
			// as a defined name.
			range = sheet!.Range(address);
		}
		catch (Exception)
		{
			// A defined name, which ClosedXML parses to a range.
			if (workbook.DefinedNames.TryGetValue(address, out var name) && name.Ranges.FirstOrDefault() is { } named)
				range = named;
		}

		if (range is null)
			return Error(XLError.CellReference);

		// The reference is rebuilt on the sheet that owns the range, which for a defined name can
		// be another sheet.
		return ReferenceTo(range.Worksheet, range.RangeAddress.FirstAddress.RowNumber, range.RangeAddress.FirstAddress.ColumnNumber, range.RangeAddress.LastAddress.RowNumber, range.RangeAddress.LastAddress.ColumnNumber);
	}

	/// <summary>
	/// OFFSET: rows and columns away from a reference, with the size of the result given or kept.
	/// </summary>
	private static object Offset(Arg[] a)
	{
		// The base must be a reference, and the row and column offsets must read as numbers.
		if (a[0].Area is not { } area || Num(a[1]) is not { } rows || Num(a[2]) is not { } columns)
			return Error(XLError.IncompatibleValue);

		var ws = SheetOf(area);
		// A height or width that is missing or blank keeps the base's size. Num succeeded, so the
		// Scalar being read is known to be present.
		var height = a.Length > 3 && Num(a[3]) is { } h && !a[3].Scalar!.Value.IsBlank ? (int)h : area.LastAddress.RowNumber - area.FirstAddress.RowNumber + 1;
		var width = a.Length > 4 && Num(a[4]) is { } w && !a[4].Scalar!.Value.IsBlank ? (int)w : area.LastAddress.ColumnNumber - area.FirstAddress.ColumnNumber + 1;
		// Offsets are truncated. For example, from B2 with rows 1 and columns 2 the top-left
		// becomes row 3, column 4, which is D3.
		var r1 = area.FirstAddress.RowNumber + (int)rows;
		var c1 = area.FirstAddress.ColumnNumber + (int)columns;

		// Any part of the result outside the row and column limits checked here gives #REF!.
		if (height < 1 || width < 1 || r1 < 1 || c1 < 1 || r1 + height - 1 > 1048576 || c1 + width - 1 > 16384)
			return Error(XLError.CellReference);

		return ReferenceTo(ws, r1, c1, r1 + height - 1, c1 + width - 1);
	}

	/// <summary>
	/// ADDRESS: the reference text for a row and column, absolute or not, in A1 or R1C1, on a sheet.
	/// </summary>
	private static object Address(Arg[] a)
	{
		if (Num(a[0]) is not { } row || Num(a[1]) is not { } column || row < 1 || column < 1 || row > 1048576 || column > 16384)
			return Error(XLError.IncompatibleValue);

		// abs 1 makes both parts absolute, 2 only the row, 3 only the column, and anything else
		// neither.
		var abs = a.Length > 2 && Num(a[2]) is { } t ? (int)t : 1;
		var a1 = a.Length <= 3 || Bool(a[3]) is not false;
		// A sheet name is quoted, with inner quotes doubled, as soon as it holds any character
		// other than a letter, digit or underscore.
		var sheet = a.Length > 4 && Text(a[4]) is { Length: > 0 } s ? (s.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_') ? "'" + s.Replace("'", "''") + "'" : s) + "!" : "";

		var absRow = abs is 1 or 2;
		var absColumn = abs is 1 or 3;
		// For example, ADDRESS(3, 28, 2) gives "AB$3". In R1C1 form with abs 4, the same cell is
		// written R[3]C[28].
		var body = a1 ? (absColumn ? "$" : "") + XLHelper.GetColumnLetterFromNumber((int)column) + (absRow ? "$" : "") + ((int)row).ToString() : "R" + (absRow ? ((int)row).ToString() : $"[{(int)row}]") + "C" + (absColumn ? ((int)column).ToString() : $"[{(int)column}]");

		return Value(sheet + body);
	}

	/// <summary>
	/// A one- to two-dimensional reference on a sheet, as the engine's value.
	/// </summary>
	private static object ReferenceTo(IXLWorksheet ws, int r1, int c1, int r2, int c2)
	{
		// The range's relative address text is turned back into a ranges collection, which the
		// engine's reference type wraps.
		var ranges = ws.Ranges(ws.Range(r1, c1, r2, c2).RangeAddress.ToStringRelative());
		return _anyFromReference!.Invoke(null, [Activator.CreateInstance(_reference!, [ranges])!])!;
	}

	// ---- aggregations -----------------------------------------------------

	private static (Arg, Arg)[] Pairs(Arg[] a, int start)
	{
		// Collects criteria range and criterion pairs from start onwards. An unpaired trailing
		// argument is ignored.
		var pairs = new List<(Arg, Arg)>();

		for (var i = start; i + 1 < a.Length; i += 2)
			pairs.Add((a[i], a[i + 1]));

		return [.. pairs];
	}

	/// <summary>
	/// No matching numbers gives #DIV/0!, as averaging nothing would divide by zero.
	/// </summary>
	private static object Average(List<double> n) => n.Count == 0 ? Error(XLError.DivisionByZero) : Value(n.Average());

	private static object Conditional(Arg valuesArg, (Arg Range, Arg Criteria)[] pairs, Func<List<double>, object> aggregate)
	{
		// For AVERAGEIF with two arguments, the caller passes the criteria range itself as the
		// values.
		var values = valuesArg.Grid;
		var rules = new List<(Grid Grid, Func<XLCellValue, bool> Match)>();

		foreach (var (range, criteria) in pairs)
		{
			var candidate = range.Grid;

			// Every criteria range must have exactly the shape of the values range, because cells
			// are matched by position.
			if (candidate.Rows != values.Rows || candidate.Columns != values.Columns)
				return Error(XLError.IncompatibleValue);

			rules.Add((candidate, Criterion(criteria.Scalar ?? Blank.Value)));
		}

		// Walks as far as the furthest used row among all the grids, so a criterion that matches
		// blanks can still select rows in the values range.
		var rows = Math.Max(values.UsedRows, rules.Count == 0 ? 0 : rules.Max(t => t.Grid.UsedRows));
		var numbers = new List<double>();

		for (var r = 0; r < rows; r++)
			for (var c = 0; c < values.Columns; c++)
				if (rules.All(t => t.Match(t.Grid[r, c])))
				{
					var cell = values[r, c];

					// An error in a selected value cell becomes the answer; errors in unselected
					// cells are ignored.
					if (cell.IsError)
						return Error(cell.GetError());

					if (cell.IsUnifiedNumber)
						numbers.Add(cell.GetUnifiedNumber());
				}

		return aggregate(numbers);
	}

	/// <summary>
	/// A criterion the way Excel reads its strings: an operator at the front, wildcards anywhere.
	/// </summary>
	internal static Func<XLCellValue, bool> Criterion(XLCellValue criterion)
	{
		// A numeric criterion matches equal numbers and text that parses to the same number.
		if (criterion.IsUnifiedNumber)
		{
			var target = criterion.GetUnifiedNumber();
			return v => v.IsUnifiedNumber ? v.GetUnifiedNumber() == target : v.IsText && Num(v) is { } n && n == target;
		}

		if (criterion.IsBoolean)
		{
			var target = criterion.GetBoolean();
			return v => v.IsBoolean && v.GetBoolean() == target;
		}

		var text = criterion.IsText ? criterion.GetText() : "";
		// Two-character operators are tested first so "<=" is not read as "<". For ">=10", op is
		// ">=" and the operand is "10".
		var op = text.StartsWith("<=") || text.StartsWith(">=") || text.StartsWith("<>") ? text[..2]
			: text.StartsWith('<') || text.StartsWith('>') || text.StartsWith('=') ? text[..1] : "";

		var operand = text[op.Length..];
		var numeric = TryNumberOrDate(operand);

		// An empty operand tests for emptiness. "<>" matches any non-empty cell; "=" or no
		// operator matches blanks and empty text; "<" or ">" alone match nothing.
		if (operand.Length == 0)
			return op is "<>" ? v => !v.IsBlank && !(v.IsText && v.GetText().Length == 0) :
				   op is "=" or "" ? v => v.IsBlank || (v.IsText && v.GetText().Length == 0) :
				   _ => false;

		// A numeric or date operand compares numbers. "<>" also matches every non-number, and
		// plain equality also accepts numeric text.
		if (numeric is { } n)
			return op switch
			{
				"<" => v => v.IsUnifiedNumber && v.GetUnifiedNumber() < n,
				"<=" => v => v.IsUnifiedNumber && v.GetUnifiedNumber() <= n,
				">" => v => v.IsUnifiedNumber && v.GetUnifiedNumber() > n,
				">=" => v => v.IsUnifiedNumber && v.GetUnifiedNumber() >= n,
				"<>" => v => !v.IsUnifiedNumber || v.GetUnifiedNumber() != n,
				_ => v => v.IsUnifiedNumber ? v.GetUnifiedNumber() == n : v.IsText && Num(v) is { } m && m == n,
			};

		// Text operands compare in Turkish order without case, and only text cells can satisfy the
		// ordering operators. Equality and "<>" use wildcards, and equality also lets a logical
		// match through its Turkish word.
		return op switch
		{
			"<" => v => v.IsText && Compare.Compare(v.GetText(), operand, CompareOptions.IgnoreCase) < 0,
			"<=" => v => v.IsText && Compare.Compare(v.GetText(), operand, CompareOptions.IgnoreCase) <= 0,
			">" => v => v.IsText && Compare.Compare(v.GetText(), operand, CompareOptions.IgnoreCase) > 0,
			">=" => v => v.IsText && Compare.Compare(v.GetText(), operand, CompareOptions.IgnoreCase) >= 0,
			"<>" => v => !v.IsText || !Matches(v.GetText(), operand),
			_ => v => (v.IsText && Matches(v.GetText(), operand)) || (v.IsBoolean && Matches(v.GetBoolean() ? "DOĞRU" : "YANLIŞ", operand)),
		};
	}

	private static double? TryNumberOrDate(string text)
	{
		// An empty operand is never a number; Criterion handles that case before it uses the
		// result.
		if (text.Length == 0)
			return null;

		// The application's own number parser is tried first, then invariant parsing.
		if (CellInput.TryParseNumber(text.Trim(), out var n) ||
			double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out n))
			return n;

		// Turkish day.month.year dates and ISO dates become serial day numbers, so
		// ">=1.2.2024"-style criteria compare with date cells.
		if (DateTime.TryParseExact(text.Trim(), ["d.M.yyyy", "dd.MM.yyyy", "yyyy-MM-dd"], Turkish, DateTimeStyles.None, out var d))
			return d.ToOADate();

		return null;
	}

	// ---- order statistics -------------------------------------------------

	private static object KthValue(Arg[] a, bool ascending)
	{
		// An error anywhere in the range is the answer, even in cells that would not be picked.
		if (FirstError(a[0].Values()) is { } e)
			return Error(e);

		var values = Numbers([a[0]]);

		// k is rounded up. For example, k = 2.1 picks the third smallest value; k must fall
		// between 1 and the count.
		if (Num(a[1]) is not { } nth || Math.Ceiling(nth) < 1 || Math.Ceiling(nth) > values.Count)
			return Error(XLError.NumberInvalid);

		values.Sort();

		if (!ascending)
			values.Reverse();

		return Value(values[(int)Math.Ceiling(nth) - 1]);
	}

	private static object Rank(Arg[] a, bool average)
	{
		if (Num(a[0]) is not { } x)
			return Error(XLError.IncompatibleValue);

		var values = Numbers([a[1]]);
		// The order defaults to descending; any non-zero third argument means ascending.
		var ascending = a.Length > 2 && Num(a[2]) is { } order && order != 0;
		var above = values.Count(v => ascending ? v < x : v > x);
		var tied = values.Count(v => v == x);

		// For x = 3 in 5, 3, 3, 1 descending, 1 value is above and 2 are tied, so RANK.EQ gives 2
		// and RANK.AVG gives 1 + 3/2 = 2.5. A value not in the list gives #N/A.
		return tied == 0 ? Error(XLError.NoValueAvailable) : Value(average ? above + (tied + 1) / 2.0 : above + 1);
	}

	private static object Mode(Arg[] a)
	{
		var values = Numbers(a);

		// Only values that occur more than once are candidates. Equal counts go to the value seen
		// first, so 1, 2, 2, 1, 3 gives 1.
		var mode = values.GroupBy(v => v).Where(g => g.Count() > 1).OrderByDescending(g => g.Count()).ThenBy(g => values.IndexOf(g.Key)).FirstOrDefault();

		return mode is null ? Error(XLError.NoValueAvailable) : Value(mode.Key);
	}

	/// <summary>
	/// Excel's two ways of reaching between two values: PERCENTILE for every fraction, QUARTILE for the
	/// quarter marks 0..4 (INC) or 1..3 (EXC, open at both ends).
	/// </summary>
	private static object Percentile(Arg[] a, bool exclusive)
	{
		var values = Numbers([a[0]]);

		if (values.Count == 0 || Num(a[1]) is not { } p)
			return Error(XLError.NumberInvalid);

		// PercentileOf returns null when p falls outside the allowed range, and that becomes
		// #NUM!.
		return PercentileOf(values, p, exclusive) is { } at ? Value(at) : Error(XLError.NumberInvalid);
	}

	private static double? PercentileOf(List<double> values, double p, bool exclusive)
	{
		// Sorts the caller's list in place; each caller builds a fresh list, so nothing else sees
		// the reorder.
		values.Sort();

		double at;
		if (exclusive)
		{
			// The exclusive form places p on n + 1 slots. For four values and p = 0.5, at is 0.5 ×
			// 5 - 1 = 1.5.
			at = p * (values.Count + 1) - 1;
			if (p <= 0 || p >= 1 || at < 0 || at > values.Count - 1)
				return null;
		}
		else
		{
			if (p < 0 || p > 1)
				return null;
			// The inclusive form places p on n - 1 gaps. For 1, 2, 3, 4 and p = 0.5, at is 1.5.
			at = p * (values.Count - 1);
		}

		var below = (int)Math.Floor(at);
		var weight = at - below;
		// Interpolates between neighbours. At 1.5 over 1, 2, 3, 4 the answer is 2 + 0.5 × (3 - 2)
		// = 2.5; at the last index, the last value is returned.
		return below + 1 < values.Count ? values[below] + weight * (values[below + 1] - values[below]) : values[below];
	}

	private static object Quartile(Arg[] a, bool exclusive)
	{
		var values = Numbers([a[0]]);

		if (values.Count == 0 || Num(a[1]) is not { } k || (int)k < (exclusive ? 1 : 0) || (int)k > (exclusive ? 3 : 4))
			return Error(XLError.NumberInvalid);

		// The quartile number is truncated and divided by 4, so 2 asks for the 0.5 point.
		return PercentileOf(values, (int)k / 4.0, exclusive) is { } at ? Value(at) : Error(XLError.NumberInvalid);
	}

	// ---- relationships between two ranges ---------------------------------

	private static List<(double X, double Y)> NumberPairs(Arg ys, Arg xs)
	{
		// The first argument supplies the y values and the second the x values, matching the
		// y-then-x order of SLOPE, INTERCEPT and CORREL.
		var y = ys.Values().ToList();
		var x = xs.Values().ToList();
		var pairs = new List<(double, double)>();

		// Cells pair up by position in row order over the shorter list. A pair is kept only when
		// both cells are numbers.
		for (var i = 0; i < Math.Min(x.Count, y.Count); i++)
			if (x[i].IsUnifiedNumber && y[i].IsUnifiedNumber)
				pairs.Add((x[i].GetUnifiedNumber(), y[i].GetUnifiedNumber()));

		return pairs;
	}

	private static object Correl(Arg[] a)
	{
		var pairs = NumberPairs(a[0], a[1]);

		// Fewer than two pairs, or no spread in either variable, gives #DIV/0!.
		if (pairs.Count < 2)
			return Error(XLError.DivisionByZero);

		var mx = pairs.Average(t => t.X);
		var my = pairs.Average(t => t.Y);
		var sxy = pairs.Sum(t => (t.X - mx) * (t.Y - my));
		var sxx = pairs.Sum(t => (t.X - mx) * (t.X - mx));
		var syy = pairs.Sum(t => (t.Y - my) * (t.Y - my));

		return sxx == 0 || syy == 0 ? Error(XLError.DivisionByZero) : Value(sxy / Math.Sqrt(sxx * syy));
	}

	private static object Regression(Arg[] a, Func<double, double, double> pick)
	{
		var pairs = NumberPairs(a[0], a[1]);

		if (pairs.Count < 2)
			return Error(XLError.DivisionByZero);

		var mx = pairs.Average(t => t.X);
		var my = pairs.Average(t => t.Y);
		var sxx = pairs.Sum(t => (t.X - mx) * (t.X - mx));

		if (sxx == 0)
			return Error(XLError.DivisionByZero);

		// Least-squares slope; the intercept is then the mean of y minus the slope times the mean
		// of x.
		var slope = pairs.Sum(t => (t.X - mx) * (t.Y - my)) / sxx;

		return Value(pick(slope, my - slope * mx));
	}

	private static object Forecast(Arg[] a)
	{
		if (Num(a[0]) is not { } x)
			return Error(XLError.IncompatibleValue);

		// FORECAST takes x first, then the known y values, then the known x values.
		var pairs = NumberPairs(a[1], a[2]);

		if (pairs.Count < 2)
			return Error(XLError.DivisionByZero);

		var mx = pairs.Average(t => t.X);
		var my = pairs.Average(t => t.Y);
		var sxx = pairs.Sum(t => (t.X - mx) * (t.X - mx));

		if (sxx == 0)
			return Error(XLError.DivisionByZero);

		var slope = pairs.Sum(t => (t.X - mx) * (t.Y - my)) / sxx;

		return Value(my - slope * mx + slope * x);
	}

	private static object TrimMean(Arg[] a)
	{
		var values = Numbers([a[0]]);

		if (values.Count == 0 || Num(a[1]) is not { } percent || percent < 0 || percent >= 1)
			return Error(XLError.NumberInvalid);

		values.Sort();
		// The trim count per end is floored. For 10 values and 0.25, 10 × 0.25 / 2 = 1.25, so one
		// value is dropped from each end and the middle 8 are averaged.
		var cut = (int)Math.Floor(values.Count * percent / 2);

		return Value(values.Skip(cut).Take(values.Count - 2 * cut).Average());
	}

	// ---- finance ----------------------------------------------------------

	private static double Arg0(Arg[] a, int i, double fallback = 0)
		=> i < a.Length && a[i].Scalar is { IsBlank: false } && Num(a[i]) is { } n ? n : fallback;

	/// <summary>
	/// Present value of a series of equal payments at a periodic rate, payments entered negative.
	/// </summary>
	private static object PresentValue(Arg[] a)
	{
		var rate = Arg0(a, 0);
		var periods = Arg0(a, 1);
		var payment = Arg0(a, 2);
		var fv = Arg0(a, 3);
		var type = Arg0(a, 4);

		// At zero rate the payments simply add up, giving -(fv + payment × periods).
		if (rate == 0)
			return Value(-(fv + payment * periods));

		var growth = Math.Pow(1 + rate, periods);

		// type 1 scales the payments by (1 + rate) for payments made at the start of each period.
		return Value(-(fv + payment * (1 + rate * type) * (growth - 1) / rate) / growth);
	}

	private static object NetPresentValue(Arg[] a)
	{
		if (Num(a[0]) is not { } rate)
			return Error(XLError.IncompatibleValue);

		var total = 0.0;
		var period = 1;
		// The first value is discounted one full period, the second two, and so on.
		foreach (var v in Numbers(a.Skip(1)))
			total += v / Math.Pow(1 + rate, period++);

		return Value(total);
	}

	private static object InternalRate(Arg[] a)
	{
		var flows = Numbers([a[0]]);

		// Both an inflow and an outflow are required, or no rate could bring the sum to zero.
		if (!flows.Any(v => v > 0) || !flows.Any(v => v < 0))
			return Error(XLError.NumberInvalid);

		var guess = Arg0(a, 1, 0.1);

		// Flow i is discounted i periods, so the first flow is not discounted.
		return Solve(r => flows.Select((v, i) => v / Math.Pow(1 + r, i)).Sum(), guess) is { } rate ? Value(rate) : Error(XLError.NumberInvalid);
	}

	private static object Rate(Arg[] a)
	{
		var nper = Arg0(a, 0);
		var pmt = Arg0(a, 1);
		var pv = Arg0(a, 2);
		var fv = Arg0(a, 3);
		var type = Arg0(a, 4);

		// Solves for the rate that brings the end balance to zero, with a separate linear form at
		// exactly zero. The guess defaults to 0.1.
		return Solve(r => r == 0 ? pv + pmt * nper + fv : pv * Math.Pow(1 + r, nper) + pmt * (1 + r * type) * (Math.Pow(1 + r, nper) - 1) / r + fv, Arg0(a, 5, 0.1)) is { } rate
			? Value(rate)
			: Error(XLError.NumberInvalid);
	}

	private static object Periods(Arg[] a)
	{
		var rate = Arg0(a, 0);
		var pmt = Arg0(a, 1);
		var pv = Arg0(a, 2);
		var fv = Arg0(a, 3);
		var type = Arg0(a, 4);

		// At zero rate, periods equal the balance to cover divided by each payment.
		if (rate == 0)
			return pmt != 0 ? Value(-(pv + fv) / pmt) : Error(XLError.NumberInvalid);

		var balance = pmt * (1 + rate * type) / rate;
		// A non-positive ratio has no real logarithm and gives #NUM!.
		var ratio = (balance - fv) / (balance + pv);

		return ratio > 0 ? Value(Math.Log(ratio) / Math.Log(1 + rate)) : Error(XLError.NumberInvalid);
	}

	/// <summary>
	/// Newton's method, climbing by the derivative estimated on the spot.
	/// </summary>
	private static double? Solve(Func<double, double> f, double guess)
	{
		var r = guess;

		for (var i = 0; i < 100; i++)
		{
			var y = f(r);

			// A value within 1e-10 of zero is accepted at once.
			if (Math.Abs(y) < 1e-10)
				return r;

			// A forward difference, with a step relative to the rate.
			var step = Math.Max(1e-7, Math.Abs(r) * 1e-7);
			// The step is at least 1e-7 so a rate near zero still gets a usable difference.
			var slope = (f(r + step) - y) / step;

			if (slope == 0 || double.IsNaN(slope))
				return null;

			var next = r - y / slope;

			// A step to -1 or below would make (1 + r) non-positive. Instead, the midpoint of r
			// and -1 is taken, so the rate stays above -1.
			if (next <= -1)
				next = (r - 1) / 2;

			// A step below 1e-12 counts as converged even when f is not yet that small.
			if (Math.Abs(next - r) < 1e-12)
				return next;

			r = next;
		}

		// After 100 steps, a looser 1e-6 tolerance decides whether the last estimate is good
		// enough.
		return Math.Abs(f(r)) < 1e-6 ? r : null;
	}

	// ---- text -------------------------------------------------------------

	/// <summary>
	/// Everything before (or after) the Nth occurrence of a delimiter. A negative instance counts from
	/// the end, and a delimiter that is not found there answers "can't find", not the whole text.
	/// </summary>
	private static object TextAround(Arg[] a, bool before)
	{
		// An empty delimiter is refused with #VALUE!.
		if (Text(a[0]) is not { } text || Text(a[1]) is not { Length: > 0 } delimiter)
			return Error(XLError.IncompatibleValue);

		var instance = a.Length > 2 && Num(a[2]) is { } i ? (int)i : 1;

		if (instance == 0)
			return Error(XLError.IncompatibleValue);

		var at = -1;

		if (instance > 0)
		{
			var found = 0;
			var from = 0;

			// Searches forward, restarting after each match, so matches never overlap. For "a-b-c"
			// with "-" and instance 2, at ends at 3, giving "a-b" before and "c" after. When there
			// are too few matches, the failed search leaves at at -1.
			while (found < instance && (at = text.IndexOf(delimiter, from, StringComparison.Ordinal)) >= 0)
			{
				found++;
				from = at + delimiter.Length;
			}
		}
		else
		{
			var found = 0;
			var from = text.Length;

			// Searches backwards from just before the previous match, so instance -1 finds the
			// last delimiter.
			while (found < -instance && from > 0 && (at = text.LastIndexOf(delimiter, from - 1, StringComparison.Ordinal)) >= 0)
			{
				found++;
				from = at;
			}

			// Too few matches from the end also give #N/A instead of the whole text.
			if (found < -instance)
				at = -1;
		}

		if (at < 0)
			return Error(XLError.NoValueAvailable);

		// The "after" text starts past the delimiter itself.
		return Value(before ? text[..at] : text[(at + delimiter.Length)..]);
	}

	private static object ToBase(Arg[] a, int radix)
	{
		// Only whole numbers are converted; fractions give #NUM!.
		if (Num(a[0]) is not { } n || n != Math.Floor(n))
			return Error(XLError.NumberInvalid);

		var nn = (long)n;
		// A negative number is masked to its low 40 bits before conversion. For -1 in binary that
		// gives forty 1s.
		var s = nn < 0 ? Convert.ToString(nn & 0xFFFFFFFFFF, radix).ToUpperInvariant() : Convert.ToString(nn, radix).ToUpperInvariant();

		// 2's complement over ten digits for negatives.
		if (nn < 0 && radix == 2)
			s = s[^10..];

		// places pads with leading zeros. A result longer than places is #NUM! rather than being
		// cut.
		if (a.Length > 1 && Num(a[1]) is { } places)
		{
			if (places < s.Length)
				return Error(XLError.NumberInvalid);

			s = s.PadLeft((int)places, '0');
		}

		return Value(s);
	}

	private static object FromBase(Arg[] a, int radix)
	{
		var text = (Text(a[0]) ?? "").Trim();

		// More than ten digits is refused, matching the width that ToBase produces.
		if (text.Length == 0 || text.Length > 10)
			return Error(XLError.NumberInvalid);

		try
		{
			var n = Convert.ToInt64(text, radix);
			var bits = radix == 16 ? 40 : radix == 8 ? 30 : 10;

			// A ten-digit value with its top bit set is read as negative. "FFFFFFFFFF" in base 16
			// has bit 39 set, so 2^40 is subtracted, giving -1.
			if (text.Length == 10 && (n & (1L << (bits - 1))) != 0)
				n -= 1L << bits;

			return Value(n);
		}
		catch (FormatException)
		{
			return Error(XLError.NumberInvalid);
		}
	}

	// ---- loan schedules ---------------------------------------------------

	private static double Pmt(double rate, double nper, double pv, double fv, double type)
	{
		// At zero rate, the balance is spread evenly over the periods.
		if (rate == 0)
			return -(pv + fv) / nper;

		var growth = Math.Pow(1 + rate, nper);

		return -(rate * (pv * growth + fv)) / ((1 + rate * type) * (growth - 1));
	}

	private static double Ipmt(double rate, int period, double nper, double pv, double fv, double type)
	{
		if (rate == 0)
			return 0;

		var payment = Pmt(rate, nper, pv, fv, type);
		// previous is the negated balance left after the prior period, computed with Fv, so
		// previous times rate is the interest. For type 1 the first period's interest is 0,
		// because the first payment is made before any interest accrues.
		var previous = period == 1 ? (type == 1 ? 0 : -pv) : (type == 1 ? Fv(rate, period - 2, payment, pv, 1) - payment : Fv(rate, period - 1, payment, pv, 0));

		return previous * rate;
	}

	private static double Fv(double rate, double n, double pmt, double pv, double type)
		=> rate != 0 ? -(pv * Math.Pow(1 + rate, n) + pmt * (1 + rate * type) * (Math.Pow(1 + rate, n) - 1) / rate) : -(pv + pmt * n);

	/// <summary>PPMT: the principal, or the interest, part of one period's payment.</summary>
	private static object Payment(Arg[] a, bool principal)
	{
		var rate = Arg0(a, 0);
		var nper = Arg0(a, 2);
		var pv = Arg0(a, 3);
		var fv = Arg0(a, 4);
		var type = Arg0(a, 5);
		var period = (int)Arg0(a, 1);

		// The period is truncated and must lie from 1 to the number of periods.
		if (period < 1 || period > nper)
			return Error(XLError.NumberInvalid);

		var p = Pmt(rate, nper, pv, fv, type);
		var interest = Ipmt(rate, period, nper, pv, fv, type);

		// The principal part is the whole payment minus the interest part.
		return Value(principal ? p - interest : interest);
	}

	private static object Cumulative(Arg[] a, bool principal)
	{
		var rate = Arg0(a, 0);
		var nper = Arg0(a, 1);
		var pv = Arg0(a, 2);
		var type = Arg0(a, 5);
		var first = (int)Arg0(a, 3);
		var last = (int)Arg0(a, 4);

		// Only positive rates, periods and present values, in-range period bounds, and type 0 or 1
		// are accepted.
		if (rate <= 0 || nper <= 0 || pv <= 0 || first < 1 || last < first || last > nper || type is not (0 or 1))
			return Error(XLError.NumberInvalid);

		// The future value is fixed at 0 for the cumulative sums.
		var p = Pmt(rate, nper, pv, 0, type);
		var sum = 0.0;

		for (var period = first; period <= last; period++)
		{
			var interest = Ipmt(rate, period, nper, pv, 0, type);
			// Each period's part is added over the inclusive range from first to last.
			sum += principal ? p - interest : interest;
		}

		return Value(sum);
	}

	// ---- depreciation -----------------------------------------------------

	private static object SumOfYears(double cost, double salvage, double life, double period)
		=> life > 0 && period >= 1 && period <= life ? Value((cost - salvage) * (life - period + 1) * 2 / (life * (life + 1))) : Error(XLError.NumberInvalid);

	private static object DecliningBalance(double cost, double salvage, double life, double period, double month)
	{
		// cost must be non-zero because the rate divides salvage by it. month must lie from 1 to
		// 12.
		if (cost < 0 || salvage < 0 || life <= 0 || period <= 0 || month < 1 || month > 12 || period > life + 1 || cost == 0)
			return Error(XLError.NumberInvalid);

		// The rate is rounded to three decimals. For cost 1000, salvage 100 and life 5, 1 -
		// 0.1^0.2 ≈ 0.369043, which becomes 0.369.
		var rate = Math.Round(1 - Math.Pow(salvage / cost, 1 / life), 3);
		// The first period covers only month/12 of a year; with month 12 and the figures above, it
		// is 369.
		var depreciation = cost * rate * month / 12;
		var value = depreciation;

		if ((int)period == 1)
			return Value(depreciation);

		for (var n = 2; n <= (int)period; n++)
		{
			// Period life + 1 takes the months the first period left out; every other period
			// applies the full rate to what remains.
			value = n == (int)life + 1 ? (cost - depreciation) * rate * (12 - month) / 12 : (cost - depreciation) * rate;
			depreciation += value;
		}

		return Value(value);
	}

	private static object DoubleDeclining(double cost, double salvage, double life, double period, double factor)
	{
		// factor must be positive; it defaults to 2 in the table.
		if (cost < 0 || salvage < 0 || life <= 0 || period <= 0 || period > life || factor <= 0)
			return Error(XLError.NumberInvalid);

		var bookValue = cost;
		var depreciation = 0.0;

		// A fractional period is rounded up. Each period's charge is capped so the book value
		// never goes below salvage.
		for (var p = 1; p <= (int)Math.Ceiling(period); p++)
		{
			// For cost 1000, salvage 100, life 5 and factor 2, the charges are 400, 240, 144 and
			// so on, each 40% of the book value.
			depreciation = Math.Min(bookValue * factor / life, Math.Max(0, bookValue - salvage));
			bookValue -= depreciation;
		}

		return Value(depreciation);
	}

	// ---- NPV/IRR over dated flows, and the rate of a higher one -----------

	/// <summary>
	/// Values paired with the serial dates they fall on: XNPV and XIRR need both.
	/// </summary>
	private static List<(double Value, double Date)>? DatedFlows(Arg values, Arg dates)
	{
		var v = values.Values().ToList();
		var d = dates.Values().ToList();

		// Both lists must have the same length and hold at least two entries.
		if (v.Count != d.Count || v.Count < 2)
			return null;

		var list = new List<(double, double)>();

		// Every value and date must read as a number; a single failure rejects the whole list.
		for (var i = 0; i < v.Count; i++)
			if (Num(v[i]) is { } value && Num(d[i]) is { } date)
				list.Add((value, date));
			else
				return null;

		// The same sign test as IRR: without both an inflow and an outflow, no rate can be found.
		return list.Any(f => f.Item1 > 0) && list.Any(f => f.Item1 < 0) ? list : null;
	}

	/// <summary>
	/// Each flow is discounted by its days after the first flow's date, divided by 365.
	/// </summary>
	private static double Xnpv(double rate, List<(double Value, double Date)> flows)
		=> flows.Sum(f => f.Value / Math.Pow(1 + rate, (f.Date - flows[0].Date) / 365));

	/// <summary>
	/// MIRR compounds the outflows at the finance rate and the inflows at the reinvestment rate.
	/// </summary>
	private static object ModifiedRate(Arg[] a)
	{
		var flows = Numbers([a[0]]);
		var finance = Arg0(a, 1);
		var reinvest = Arg0(a, 2);
		var n = flows.Count;

		// Inflows are compounded forward to the last period at the reinvestment rate.
		var pos = flows.Select((v, i) => v > 0 ? v * Math.Pow(1 + reinvest, n - 1 - i) : 0).Sum();
		// Outflows are discounted back to period 0 at the finance rate.
		var neg = flows.Select((v, i) => v < 0 ? v / Math.Pow(1 + finance, i) : 0).Sum();

		// The n-1 root of the ratio of compounded inflows to discounted outflows, minus 1. No
		// inflows, no outflows, or fewer than two flows give #DIV/0!.
		return neg == 0 || pos == 0 || n < 2 ? Error(XLError.DivisionByZero) : Value(Math.Pow(-pos / neg, 1.0 / (n - 1)) - 1);
	}

	// ---- sheets and cell information --------------------------------------

	private static object SheetNumber(Arg[] a)
	{
		if (_sheet is null)
			return Error(XLError.NoValueAvailable);

		var workbook = _sheet.Workbook;
		var sheet = _sheet;

		// The position of the sheet named or referred to, counting hidden ones, one-based like Excel's.
		if (a.Length > 0)
		{
			// A reference picks its own sheet and text looks a sheet up by name. Any other
			// argument leaves the formula's sheet.
			if (a[0].Area is { } area)
				sheet = SheetOf(area);
			else if (Text(a[0]) is { } name && !workbook.TryGetWorksheet(name, out sheet!))
				return Error(XLError.NoValueAvailable);
		}

		return Value(sheet!.Position);
	}

	private static object CellInfo(Arg[] a)
	{
		// Both English and Turkish info names are accepted, matched after trimming and
		// lowercasing.
		var kind = (Text(a[0]) ?? "").Trim().ToLowerInvariant();
		var cell = a.Length > 1 ? a[1].FirstCell : null;

		// The second argument must be a reference; without one the answer is #VALUE!.
		if (cell is null)
			return Error(XLError.IncompatibleValue);

		// "type" answers b for an empty cell, l for text and v for anything else.
		return kind switch
		{
			"address" or "adres" => Value("$" + XLHelper.GetColumnLetterFromNumber(cell.Address.ColumnNumber) + "$" + cell.Address.RowNumber),
			"col" or "sütun" => Value(cell.Address.ColumnNumber),
			"row" or "satır" => Value(cell.Address.RowNumber),
			"contents" or "içerik" => Result(cell.Value),
			"type" or "tür" => Value(cell.IsEmpty() ? "b" : cell.Value.IsText ? "l" : "v"),
			"width" or "genişlik" => Value(Math.Round(cell.WorksheetColumn().Width)),
			"filename" or "dosyaadı" => Value("[" + cell.Worksheet.Workbook.Properties.Title + "]" + cell.Worksheet.Name),
			_ => Error(XLError.IncompatibleValue),
		};
	}

	private static object PercentRank(Arg[] a, bool exclusive)
	{
		var values = Numbers([a[0]]);
		values.Sort();

		// An x outside the span of the data gives #N/A.
		if (values.Count == 0 || Num(a[1]) is not { } x || x < values[0] || x > values[^1])
			return Error(XLError.NoValueAvailable);

		// Digits defaults to 3 and the result is truncated, not rounded, to that many places.
		var digits = a.Length > 2 && Num(a[2]) is { } d ? (int)d : 3;
		if (digits < 1)
			return Error(XLError.NumberInvalid);

		var below = values.Count(v => v < x);
		double ranked;

		if (values.IndexOf(x) >= 0)
			ranked = exclusive ? (below + 1.0) / (values.Count + 1) : values.Count == 1 ? 1 : below / (values.Count - 1.0);
		else
		{
			// x lies strictly between the smallest and largest values here, so below is at least 1
			// and both neighbours exist.
			var lower = values[below - 1];
			var upper = values[below];
			var floor = exclusive ? below / (values.Count + 1.0) : (below - 1.0) / (values.Count - 1);
			var ceil = exclusive ? (below + 1.0) / (values.Count + 1) : below / (values.Count - 1.0);
			// For 1..5 and x = 2.5 inclusive: below is 2, the neighbours are 2 and 3, and the
			// ranks are 0.25 and 0.5, so 0.25 + 0.5 × 0.25 = 0.375.
			ranked = floor + (x - lower) / (upper - lower) * (ceil - floor);
		}

		var factor = Math.Pow(10, digits);
		return Value(Math.Floor(ranked * factor) / factor);
	}

	// ---- the normal distribution ------------------------------------------

	private static object NormDist(double x, double mean, double deviation, bool cumulative)
		=> deviation <= 0 ? Error(XLError.NumberInvalid) : Value(cumulative
			? 0.5 * (1 + Erf((x - mean) / deviation / Math.Sqrt(2)))
			: Math.Exp(-Math.Pow((x - mean) / deviation, 2) / 2) / (deviation * Math.Sqrt(2 * Math.PI)));

	/// <summary>
	/// A Chebyshev-fitted approximation of the error function.
	/// </summary>
	private static double Erf(double x)
	{
		// Works on |x|; the sign is restored at the end because the function is odd.
		var y = Math.Abs(x);
		var t = 1 / (1 + 0.5 * y);
		var tail = t * Math.Exp(-y * y - 1.26551223 + t * (1.00002368 + t * (0.37409196 + t * (0.09678418 + t * (-0.18628806
			+ t * (0.27886807 + t * (-1.13520398 + t * (1.48851587 + t * (-0.82215223 + t * 0.17087277)))))))));

		// tail is 1 - erf(|x|), so a negative x gives tail - 1.
		return x < 0 ? tail - 1 : 1 - tail;
	}

	/// <summary>
	/// The inverse of the normal distribution.
	/// </summary>
	private static object NormInv(double p, double mean, double deviation)
	{
		// p must lie strictly between 0 and 1, where the inverse is finite.
		if (p <= 0 || p >= 1 || deviation <= 0)
			return Error(XLError.NumberInvalid);

		// Acklam's rational approximation.
		double[] a = [-3.969683028665376e1, 2.209460984245205e2, -2.759285104469687e2, 1.38357751867269e2, -3.066479806614716e1, 2.506628277459239];
		double[] b = [-5.447609879822406e1, 1.615858368580409e2, -1.556989798598866e2, 6.680131188771972e1, -1.328068155288572e1];
		double[] c = [-7.784894002430293e-3, -3.223964580411365e-1, -2.400758277161838, -2.549732539343734, 4.374664141464968, 2.938163982698783];
		double[] d = [7.784695709041462e-3, 3.224671290700398e-1, 2.445134137142996, 3.754408661907416];

		double x;
		// Both tails use the square-root-of-log variable; the upper tail reuses the lower formula
		// on 1 - p with the sign flipped.
		if (p < 0.02425)
		{
			var q = Math.Sqrt(-2 * Math.Log(p));
			x = (((((c[0] * q + c[1]) * q + c[2]) * q + c[3]) * q + c[4]) * q + c[5]) / ((((d[0] * q + d[1]) * q + d[2]) * q + d[3]) * q + 1);
		}
		else if (p > 0.97575)
		{
			var q = Math.Sqrt(-2 * Math.Log(1 - p));
			x = -(((((c[0] * q + c[1]) * q + c[2]) * q + c[3]) * q + c[4]) * q + c[5]) / ((((d[0] * q + d[1]) * q + d[2]) * q + d[3]) * q + 1);
		}
		else
		{
			// The central region is a ratio of polynomials in (p - 0.5)^2, scaled by p - 0.5.
			var q = p - 0.5;
			var r = q * q;
			x = (((((a[0] * r + a[1]) * r + a[2]) * r + a[3]) * r + a[4]) * r + a[5]) * q / (((((b[0] * r + b[1]) * r + b[2]) * r + b[3]) * r + b[4]) * r + 1);
		}

		return Value(mean + deviation * x);
	}

	private static object Confidence(Arg[] a)
	{
		var alpha = Arg0(a, 0);
		var sigma = Arg0(a, 1);
		var size = Arg0(a, 2);

		if (alpha <= 0 || alpha >= 1 || sigma <= 0 || size < 1)
			return Error(XLError.NumberInvalid);

		// The two-sided z value. It comes back in the engine's value form and is read back through
		// Scalar.
		var z = NormInv(1 - alpha / 2, 0, 1);

		// The sample size is floored. An error from NormInv is passed through as it is.
		return Scalar(z) is { IsNumber: true } n ? Value(n.GetNumber() * sigma / Math.Sqrt(Math.Floor(size))) : z;
	}

	private static object Poisson(Arg[] a)
	{
		var x = (int)Arg0(a, 0);
		var mean = Arg0(a, 1);

		if (x < 0 || mean < 0)
			return Error(XLError.NumberInvalid);

		// Terms are computed in log space so large x does not overflow a factorial. Max with
		// double.Epsilon keeps the log finite at mean 0, where the i = 0 term is still exactly 1.
		double F(int i) => Math.Exp(-mean + i * Math.Log(Math.Max(mean, double.Epsilon)) - LogFactorial(i));

		// The cumulative form sums the terms from 0 to x inclusive.
		return Value(Bool(a[2]) is true ? Enumerable.Range(0, x + 1).Sum(F) : F(x));
	}

	private static double LogFactorial(int n)
	{
		var sum = 0.0;
		// Starts at 2 because the logs of 0! and 1! are both 0.
		for (var i = 2; i <= n; i++)
			sum += Math.Log(i);
		return sum;
	}

	// ---- products and sums over two ranges --------------------------------

	private static object Covariance(Arg[] a, bool sample)
	{
		var pairs = NumberPairs(a[0], a[1]);

		// The sample form needs at least two pairs, because it divides by n - 1.
		if (pairs.Count < (sample ? 2 : 1))
			return Error(XLError.DivisionByZero);

		var mx = pairs.Average(t => t.X);
		var my = pairs.Average(t => t.Y);

		return Value(pairs.Sum(t => (t.X - mx) * (t.Y - my)) / (sample ? pairs.Count - 1 : pairs.Count));
	}

	private static object Steyx(Arg[] a)
	{
		var pairs = NumberPairs(a[0], a[1]);

		// At least three pairs are needed, because the residual variance divides by n - 2.
		if (pairs.Count < 3)
			return Error(XLError.DivisionByZero);

		var mx = pairs.Average(t => t.X);
		var my = pairs.Average(t => t.Y);
		var sxx = pairs.Sum(t => (t.X - mx) * (t.X - mx));
		var syy = pairs.Sum(t => (t.Y - my) * (t.Y - my));
		var sxy = pairs.Sum(t => (t.X - mx) * (t.Y - my));

		// Residual sum of squares, syy - sxy^2/sxx, over n - 2, then its square root.
		return sxx == 0 ? Error(XLError.DivisionByZero) : Value(Math.Sqrt((syy - sxy * sxy / sxx) / (pairs.Count - 2)));
	}

	private static object Skew(Arg[] a)
	{
		var nums = Numbers(a);

		// Sample skewness uses the n - 1 standard deviation and the n / ((n-1)(n-2)) correction,
		// so at least three values are needed.
		if (nums.Count < 3)
			return Error(XLError.DivisionByZero);

		var mean = nums.Average();
		var sd = Math.Sqrt(nums.Sum(x => (x - mean) * (x - mean)) / (nums.Count - 1));

		return sd == 0 ? Error(XLError.DivisionByZero) : Value(nums.Count / ((nums.Count - 1.0) * (nums.Count - 2)) * nums.Sum(x => Math.Pow((x - mean) / sd, 3)));
	}

	private static object Kurt(Arg[] a)
	{
		var nums = Numbers(a);

		// Sample excess kurtosis needs four values because of the (n-3) terms.
		if (nums.Count < 4)
			return Error(XLError.DivisionByZero);

		var mean = nums.Average();
		var sd = Math.Sqrt(nums.Sum(x => (x - mean) * (x - mean)) / (nums.Count - 1));

		if (sd == 0)
			return Error(XLError.DivisionByZero);

		double n = nums.Count;
		return Value(n * (n + 1.0) / ((n - 1.0) * (n - 2) * (n - 3)) * nums.Sum(x => Math.Pow((x - mean) / sd, 4)) - 3.0 * (n - 1) * (n - 1) / ((n - 2) * (n - 3)));
	}

	// ---- rounding to a multiple ---------------------------------------------

	/// <summary>
	/// FLOOR.PRECISE/CEILING.PRECISE/ISO.CEILING: round to a multiple of the step's size, whatever the
	/// step's sign.
	/// </summary>
	private static object Precise(Arg[] a, Func<double, double> round)
	{
		var number = Arg0(a, 0);
		// The sign of the step is ignored and it defaults to 1. For example, FLOOR.PRECISE(-3.2,
		// 2) is floor(-1.6) × 2 = -4.
		var significance = Math.Abs(Arg0(a, 1, 1));

		// A zero step gives 0, not an error.
		return significance == 0 ? Value(0) : Value(round(number / significance) * significance);
	}

	private static object SumPairs(Arg[] a, Func<double, double, double> term)
	{
		var xs = a[0].Grid;
		var ys = a[1].Grid;

		// Only the total cell counts must match, so a 2×3 range pairs with a 3×2 range cell by
		// cell in row order.
		if ((long)xs.Rows * xs.Columns != (long)ys.Rows * ys.Columns)
			return Error(XLError.NoValueAvailable);

		var sum = 0.0;
		// Stops at the shorter used part. Cells past it are blank and would be skipped anyway.
		var limit = Math.Min((long)xs.UsedRows * xs.Columns, (long)ys.UsedRows * ys.Columns);
		for (long i = 0; i < limit; i++)
		{
			var x = xs[(int)(i / xs.Columns), (int)(i % xs.Columns)];
			var y = ys[(int)(i / ys.Columns), (int)(i % ys.Columns)];
			// Pairs where either side is not a number are skipped.
			if (x.IsUnifiedNumber && y.IsUnifiedNumber)
				sum += term(x.GetUnifiedNumber(), y.GetUnifiedNumber());
		}

		return Value(sum);
	}

	// ---- the working day --------------------------------------------------

	/// <summary>
	/// The weekend of WORKDAY.INTL/NETWORKDAYS.INTL, Monday first: a 1..7 pair id, an 11..17 single-day
	/// id, or a seven-character "1111100"-style string.
	/// </summary>
	private static bool[]? Weekend(Arg[] a, int index)
	{
		// Index 0 is Monday and 6 is Sunday.
		var days = new bool[7];

		if (index >= a.Length || a[index].Scalar is not { IsBlank: false })
		{
			// Missing or blank weekend arguments mean Saturday and Sunday.
			days[5] = days[6] = true;
			return days;
		}

		if (a[index].Scalar is { } c && c.IsText)
		{
			var text = c.GetText();

			// The string must be exactly seven 0s and 1s. An all-weekend string is refused because
			// WorkdayIntl's loop could then never find a working day.
			if (text.Length != 7 || text.Any(ch => ch is not ('0' or '1')) || text == "1111111")
				return null;

			for (var i = 0; i < 7; i++)
				days[i] = text[i] == '1';

			return days;
		}

		var id = (int)Arg0(a, index, 1);

		if (id is >= 1 and <= 7)
		{
			// 1 is Saturday and Sunday, 2 Sunday and Monday, and so on to 7, Friday and Saturday.
			var start = (id + 4) % 7;
			// For example, id 3 gives start (3 + 4) % 7 = 0, making Monday and Tuesday the
			// weekend.
			days[start] = days[(start + 1) % 7] = true;
			return days;
		}

		if (id is >= 11 and <= 17)
		{
			// For example, id 11 maps to index 6, Sunday, and id 12 maps to index 0, Monday.
			days[(id - 11 + 6) % 7] = true;
			return days;
		}

		// Other ids give null, which the callers turn into #NUM!.
		return null;
	}

	/// <summary>
	/// Holiday serials are floored so that a date with a time still matches its day.
	/// </summary>
	private static HashSet<double> Holidays(Arg[] a, int index)
		=> index >= a.Length ? [] : Numbers([a[index]]).Select(Math.Floor).ToHashSet();

	private static bool IsWorkday(double serial, bool[] weekend, HashSet<double> holidays)
	{
		// Converts .NET's Sunday-first day number to the Monday-first index: Sunday 0 becomes 6
		// and Monday 1 becomes 0.
		var day = ((int)DateTime.FromOADate(serial).DayOfWeek + 6) % 7;
		return !weekend[day] && !holidays.Contains(Math.Floor(serial));
	}

	private static object WorkdayIntl(Arg[] a)
	{
		if (Weekend(a, 2) is not { } weekend)
			return Error(XLError.NumberInvalid);

		var holidays = Holidays(a, 3);
		var date = Math.Floor(Arg0(a, 0));
		var days = (int)Arg0(a, 1);
		// The start date itself is never counted. Zero days returns the start unchanged, and
		// negative days walk backwards.
		var sign = Math.Sign(days);
		var count = Math.Abs(days);

		while (count > 0)
		{
			// Moves one day at a time, counting only working days, until enough have passed.
			date += sign;

			if (IsWorkday(date, weekend, holidays))
				count--;
		}

		return Value(date);
	}

	private static object NetworkdaysIntl(Arg[] a)
	{
		if (Weekend(a, 2) is not { } weekend)
			return Error(XLError.NumberInvalid);

		var holidays = Holidays(a, 3);
		var start = Math.Floor(Arg0(a, 0));
		var end = Math.Floor(Arg0(a, 1));
		// Both ends are counted. When end is before start, the count is returned negative.
		var sign = end >= start ? 1 : -1;
		var count = 0;

		for (var day = Math.Min(start, end); day <= Math.Max(start, end); day++)
			if (IsWorkday(day, weekend, holidays))
				count++;

		return Value(sign * count);
	}

	// ---- a list used as a database ----------------------------------------

	/// <summary>
	/// DSUM and its relatives: rows of the database range that match any of the criteria rows,
	/// aggregated over the named column.
	/// </summary>
	private static object Database(Arg[] a, Func<List<double>, object> aggregate, bool countAll = false, bool single = false)
	{
		var db = a[0].Grid;
		var criteria = a[2].Grid;

		// The database needs a header row, and the criteria need a header row plus at least one
		// row of conditions.
		if (db.Rows < 1 || criteria.Rows < 2)
			return Error(XLError.IncompatibleValue);

		var fields = new List<string>();

		// Header names are read from the first row as trimmed text.
		for (var c = 0; c < db.Columns; c++)
			fields.Add((Text(db[0, c]) ?? "").Trim());

		int field;
		// A numeric field argument is a 1-based column number; anything else is looked up as a
		// header name.
		if (a[1].Scalar is { } column && column.IsUnifiedNumber)
			field = (int)column.GetUnifiedNumber() - 1;
		else
			field = fields.FindIndex(h => Compare.Compare(h, (Text(a[1]) ?? "").Trim(), CompareOptions.IgnoreCase) == 0);

		if (field < 0 || field >= db.Columns)
			return Error(XLError.IncompatibleValue);

		// Each criteria row is an AND of its cells; the rows themselves are OR'd.
		var rules = new List<List<(int Field, Func<XLCellValue, bool> Match)>>();

		for (var r = 1; r < criteria.Rows; r++)
		{
			var rule = new List<(int, Func<XLCellValue, bool>)>();

			for (var c = 0; c < criteria.Columns; c++)
			{
				var cell = criteria[r, c];

				// A blank criteria cell puts no condition on its column.
				if (cell.IsBlank)
					continue;

				// A field name matches the same way the criterion does: Turkish order, without
				// regard to case.
				var index = fields.FindIndex(h => Compare.Compare(h, (Text(criteria[0, c]) ?? "").Trim(), CompareOptions.IgnoreCase) == 0);

				// A criteria header that names no database column makes the whole call #VALUE!.
				if (index < 0)
					return Error(XLError.IncompatibleValue);

				// Plain text criteria get a trailing "*", so they match as prefixes: "An" matches
				// "Ankara". Criteria starting with =, < or > are used as written.
				rule.Add((index, Criterion(cell.IsText && cell.GetText() is { } t && !t.StartsWith('=') && !t.StartsWith('<') && !t.StartsWith('>') ? t + "*" : cell)));
			}

			rules.Add(rule);
		}

		var numbers = new List<double>();
		var count = 0;
		XLCellValue? found = null;

		// Data rows start after the header and stop at the used part of the range.
		for (var r = 1; r < db.UsedRows; r++)
		{
			// A criteria row with no conditions matches every data row.
			if (!rules.Any(rule => rule.All(t => t.Match(db[r, t.Field]))))
				continue;

			var value = db[r, field];

			if (single)
			{
				// DGET with a second match gives #NUM!; with no match at all it gives #VALUE!.
				if (found is not null)
					return Error(XLError.NumberInvalid);

				found = value;
			}
			else if (countAll)
			{
				// DCOUNTA counts every non-blank value in the field, text included.
				if (!value.IsBlank)
					count++;
			}
			else if (value.IsUnifiedNumber)
				numbers.Add(value.GetUnifiedNumber());
		}

		// DGET returns the single value itself, DCOUNTA returns its count, and every other
		// function aggregates the numeric values it collected.
		return single ? (found is { } one ? Result(one) : Error(XLError.IncompatibleValue)) : countAll ? Value(count) : aggregate(numbers);
	}

	/// <summary>
	/// Read one of a function definition's private fields.
	/// </summary>
	private static T Field<T>(string name, Type definitionType, object definition)
		=> (T)definitionType.GetField(name, Any)!.GetValue(definition)!;
}
