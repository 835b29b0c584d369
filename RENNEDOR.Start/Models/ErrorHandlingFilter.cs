/*
 * Logs unhandled controller exceptions through the global Serilog logger. It never marks the
 * exception handled, so the exception keeps propagating.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Serilog;
using System.Threading.Tasks;

namespace RENNEDOR.Start.Models
{
    public class ErrorHandlingFilter : ExceptionFilterAttribute
    {
        public override void OnException(ExceptionContext context)
        {
            Log.Logger.Error(context.Exception, "Unhandled exception");

            base.OnException(context);
        }

        /// <summary>
        /// When both forms exist, MVC calls this async form, and it does its own logging without
        /// going through OnException.
        /// </summary>
        public override Task OnExceptionAsync(ExceptionContext context)
        {
            Log.Logger.Error(context.Exception, "Unhandled exception");

            return Task.CompletedTask;
        }
    }
}
