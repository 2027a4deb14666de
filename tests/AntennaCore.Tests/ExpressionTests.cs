/*
 * Evaluates named expressions that refer to one another, with units and functions, and collects
 * one error per failing name.
 */
using AntennaCore.Expressions;

namespace AntennaCore.Tests;

public class ExpressionTests
{
    [Fact]
    public void ScopeEvaluatesUnitsFunctionsAndReportsCyclesAndUnknownNames()
    {
        var scope = new ParameterScope(new Dictionary<string, string>
        {
            ["w"] = "20mil + 1mm",
            ["h"] = "max(w, 2) * sqrt(4)",
            ["a"] = "b + 1",
            ["b"] = "a",
            ["u"] = "missing * 2",
            ["t"] = "atan2(1)",
        });
        // 20 mil is 0.508 mm, so w is 1.508; h is max(1.508, 2) × sqrt(4) = 4.
        Assert.Equal(1.508, scope.Get("w"), 9);
        Assert.Equal(4.0, scope.Get("h"), 9);
        var errors = scope.EvaluateAll();
        Assert.Contains("Circular reference", errors["a"]);
        Assert.Contains("Unknown parameter 'missing'", errors["u"]);
        Assert.Contains("atan2() needs more arguments", errors["t"]);
        Assert.False(errors.ContainsKey("w"));
    }
}
