/*
 * Lets a query parameter carry several values separated by commas: `forSourceType=a,b` binds as
 * the two values a and b, as `forSourceType=a&forSourceType=b` would.
 */
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Primitives;

namespace Dalnonix.Cms.Service.V1.ModelBinding;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
internal sealed class CommaSeparatedQueryStringAttribute(string name) : Attribute, IResourceFilter
{
    public void OnResourceExecuting(ResourceExecutingContext context)
    {
        var factories = context.ValueProviderFactories;
        // Replaces the query-string factory in its own position, so the other providers keep their
        // order; First throws when no such factory is registered.
        var index = factories.IndexOf(factories.OfType<QueryStringValueProviderFactory>().First());
        factories[index] = new SplittingFactory(name);
    }

    /// <summary>
    /// Nothing to undo once the resource has run, as the replacement only affects the current
    /// request's binding.
    /// </summary>
    public void OnResourceExecuted(ResourceExecutedContext context)
    {
    }

    private sealed class SplittingFactory(string name) : IValueProviderFactory
    {
        public Task CreateValueProviderAsync(ValueProviderFactoryContext context)
        {
            // Keys match the name case-insensitively. For example, `?forSourceType=a, b,,c` yields
            // a, b and c: pieces are trimmed, empty ones are dropped, and a null value adds
            // nothing. Every other key passes through unchanged.
            var query = context.ActionContext.HttpContext.Request.Query.ToDictionary(
                x => x.Key,
                x => string.Equals(x.Key, name, StringComparison.OrdinalIgnoreCase)
                    ? new StringValues([.. x.Value.SelectMany(v => (v ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))])
                    : x.Value,
                StringComparer.OrdinalIgnoreCase);
            // The rebuilt query is read with the invariant culture, so numbers and dates bind the
            // same whatever the request's culture.
            context.ValueProviders.Add(new QueryStringValueProvider(BindingSource.Query, new QueryCollection(query), CultureInfo.InvariantCulture));
            return Task.CompletedTask;
        }
    }
}
