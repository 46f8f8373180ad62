/*
 * Gates controller actions behind a bearer token that must also exist, unexpired, in the token
 * store. The filter skips endpoints marked AllowAnonymous, strips the Bearer prefix and any
 * surrounding quotes, and then needs a user already placed in the request's Items under "User".
 * Tokens flagged as OpenIddict tokens pass at that point. Others go through FindTokenAsync, which
 * asks IJwtService for the stored row and deletes expired ones. Any failure sets a 401 result,
 * which short-circuits the action.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using PELVAVIOAuthenticatorDB.Models.User;
using MiriMex.Authenticator.TokenValidation.Interfaces;
using MiriMex.Authenticator.TokenValidation.Models.ContextGeneral;
using System.Web;

namespace MiriMex.Authenticator.TokenValidation.Configurations.CustomAttributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AuthorizePELVAVIOAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var allowAnonymous = context.ActionDescriptor.EndpointMetadata.OfType<AllowAnonymousAttribute>().Any();
            if (allowAnonymous)
            {
                return;
            }

            // A missing header reads as an empty string, which gives the 401 below, and a header
            // of only "Bearer " also becomes empty.
            var jwt = context.HttpContext.Request.Headers["Authorization"].ToString().Replace("Bearer ", "");
            if (string.IsNullOrEmpty(jwt))
            {
                context.Result = new JsonResult(new { message = "Unauthorized" }) { StatusCode = 401 };
                return;
            }

            try
            {
                // Removes one quote at each end, so a quoted value such as "abc" becomes abc
                // before the lookup.
                if (jwt.StartsWith("\"")) { jwt = jwt.Remove(0, 1); }

                if (jwt.EndsWith("\"")) { jwt = jwt.Remove(jwt.Length - 1, 1); }

                // A null user, or any exception in this block such as a failed cast, ends as a
                // 401.
                UserDTO user = (UserDTO)context.HttpContext.Items["User"];
                if (user == null)
                {
                    context.Result = new JsonResult(new { message = "Unauthorized" }) { StatusCode = 401 };
                    return;
                }

                // if it is an openiddict token skip other checks
                if (context.HttpContext.Items.ContainsKey("IsOpenIddictToken"))
                {
                    return;
                }

                var found = await FindTokenAsync(context, user, jwt);
                if (!found)
                {
                    context.Result ??= new JsonResult(new { message = "JWT not found in cache" }) { StatusCode = 401 };
                    return;
                }
            }
            catch (Exception)
            {
                context.Result = new StatusCodeResult(401);
            }
        }

        /// <summary>
        /// Sets context.Result itself on failure; the caller keeps that 401 message.
        /// </summary>
        private async Task<bool> FindTokenAsync(AuthorizationFilterContext context, UserDTO user, string jwt)
        {
            // The attribute has no constructor injection, so the scoped service comes from the
            // request's own container.
            var jwtService = context.HttpContext.RequestServices.GetRequiredService<IJwtService>();

            // try to find token in the DB
            AuthStoredJwt storedJwt = await jwtService.GetTokenFromDbAsync(jwt);
            if (storedJwt == null)
            {
                context.Result = new JsonResult(new { message = "JWT not found in cache" }) { StatusCode = 401 };
                return false;
            }

            // remove token from db if it is expired 
            if (!jwtService.IsStoredJwtValid(storedJwt))
            {
                // Deleting the expired row means later requests with this token fail at the null
                // check above.
                await jwtService.RemoveTokenFromDbAsync(jwt);
                context.Result = new JsonResult(new { message = "JWT token is expired" }) { StatusCode = 401 };
                return false;
            }

            return true;
        }
    }
}
