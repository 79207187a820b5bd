/*
 * Replaces the output formatters of each ObjectResult with one shared System.Text.Json formatter.
 * Its fresh JsonSerializerOptions set no naming policy, so property names keep their C# casing.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Formatters;

namespace Briraria.Platform.Daemon.Controllers.Filters
{
    /// <summary>
    /// JSON ответов контроллера сохраняет имена свойств в PascalCase
    /// </summary>
    public class PascalCaseFilter : ActionFilterAttribute
    {
        /// <summary>
        /// Built once and shared by all actions that carry the filter.
        /// </summary>
        private static readonly SystemTextJsonOutputFormatter Formatter = new(new JsonSerializerOptions { TypeInfoResolver = new DefaultJsonTypeInfoResolver() });

        public override void OnResultExecuting(ResultExecutingContext context)
        {
            if (context.Result is ObjectResult result)
            {
                result.Formatters.Clear();
                // Clearing first removes the formatters that MVC added, so only this one can write
                // the body.
                result.Formatters.Add(Formatter);
            }
        }
    }
}
