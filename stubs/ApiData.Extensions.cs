// Stand-in for the package Jalvavik.Api.Data (namespace Jalvavik.Api.Data.Extensions): SQL helpers.

namespace Jalvavik.Api.Data.Extensions;

public static class SqlExtensions
{
    /// <summary>
    /// Builds the inside of an IN (...) clause: one parameter name per value (@prefix0, @prefix1,
    /// ...), never the values themselves, and the values under those names, added to
    /// <paramref name="parameters"/> when given. No values give "NULL", which matches no row.
    /// </summary>
    public static (string clause, Dictionary<string, object> parameters) BuildInClause<T>(IEnumerable<T> values,
        string parameterPrefix = "inValue", Dictionary<string, object>? parameters = null)
    {
        parameters ??= new Dictionary<string, object>();
        var names = new List<string>();
        foreach (var value in values)
        {
            var name = parameterPrefix + names.Count;
            parameters[name] = value!;
            names.Add("@" + name);
        }

        return (names.Count == 0 ? "NULL" : string.Join(", ", names), parameters);
    }
}
