/*
 * Binds a comma-separated request value such as "0.5,1,2e3" into a double array. Each part is
 * parsed with the invariant culture, so the decimal separator is a dot whatever the server's
 * locale.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace RENNEDOR.Start.Models
{
    public class DoubleArrayModelBinder : IModelBinder
    {
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            var modelName = bindingContext.ModelName;

            // Try to fetch the value of the argument by name
            var valueProviderResult = bindingContext.ValueProvider.GetValue(modelName);

            // A missing or empty value leaves the result unset, so the parameter keeps its default
            // and no error is recorded.
            if (string.IsNullOrEmpty(valueProviderResult.FirstValue))
            {
                return Task.CompletedTask;
            }

            try
            {
                var parsedValue = valueProviderResult.FirstValue.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                bindingContext.Result = ModelBindingResult.Success(parsedValue);
            }
            catch (FormatException e)
            {
                // A malformed part, as in "1,x" or the empty middle part of "1,,2", is recorded as
                // a model-state error on this parameter instead of being thrown.
                bindingContext.ModelState.TryAddModelError(modelName, e.Message);
            }

            return Task.CompletedTask;
        }
    }
}
