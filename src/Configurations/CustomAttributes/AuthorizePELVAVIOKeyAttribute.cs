/*
 * Authorizes requests by an API key in the query string instead of a bearer token. Unless the
 * endpoint allows anonymous access, AuthorizeKey reads ?key=... and looks for an AuthUnits row
 * whose Uniqueidentifier equals it. A miss leaves a 401 result.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using PELVAVIOAuthenticatorDB.Models.User;
using Microsoft.Extensions.DependencyInjection;
using MiriMex.Authenticator.TokenValidation.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using MiriMex.Authenticator.TokenValidation.Models.ContextGeneral;

namespace MiriMex.Authenticator.TokenValidation.Configurations.CustomAttributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AuthorizePELVAVIOKeyAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var allowAnonymous = context.ActionDescriptor.EndpointMetadata.OfType<AllowAnonymousAttribute>().Any();
            if (allowAnonymous)
            {
                return;
            }

            var authorized = await AuthorizeKey(context);
            if (!authorized)
            {
                context.Result = new JsonResult(new { message = "Unauthorized" }) { StatusCode = 401 };
            }
        }

        private async Task<bool> AuthorizeKey(AuthorizationFilterContext context)
        {
            // A missing key parameter reads as an empty string, so it fails here without a
            // database query.
            var key = context.HttpContext.Request.Query["key"].ToString();
            if (string.IsNullOrEmpty(key))
            {
                context.Result = new JsonResult(new { message = "Unauthorized" }) { StatusCode = 401 };
                return false;
            }

            // This needs IAuthApplicationDbContext to be registered, which the DI setup does only
            // for the postgres provider; otherwise this call throws.
            var dbContext = context.HttpContext.RequestServices.GetRequiredService<IAuthApplicationDbContext>();
            var unit = await dbContext.AuthUnits.FirstOrDefaultAsync(c => c.Uniqueidentifier != null && c.Uniqueidentifier.Equals(key));
            return unit != null;
        }

    }
}
