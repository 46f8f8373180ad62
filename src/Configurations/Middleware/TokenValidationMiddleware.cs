/*
 * Authenticates each request before the rest of the pipeline runs, and first stores a copy of the
 * request body as a string in context.Items["RequestBody"]. A bearer token is tried first as a JWT
 * signed with the configured symmetric secret; on success the user is loaded by its "id" claim and
 * given a UnitId. If that fails, the OpenIddict validation scheme is tried. If that also yields no
 * principal, the token is looked up as a reference id in the OpenIddict token store and checked
 * for expiry, status and type. Failed store checks complete the response with 401, which Invoke
 * detects through Response.HasStarted before deciding whether to call the next middleware.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Reflection;
using OpenIddict.Abstractions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using OpenIddict.Validation.AspNetCore;
using System.Security.Claims;
using System.Collections.Generic;
using MiriMex.Authenticator.TokenValidation.Interfaces;

namespace MiriMex.Authenticator.TokenValidation.Configurations.Middleware
{
    /// <summary>
    /// Created once for the app; scoped services such as IUserService arrive per request as extra
    /// Invoke parameters, which ASP.NET Core resolves from the request's services.
    /// </summary>
    public class TokenValidationMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly TokenValidationAppSettings _appSettings;

        /// <summary>
        /// The settings snapshot is read once here, so later changes to the bound options do not
        /// reach this instance.
        /// </summary>
        public TokenValidationMiddleware(RequestDelegate next, IOptions<TokenValidationAppSettings> appSettings)
        {
            _next = next;
            _appSettings = appSettings.Value;
        }

        public async Task Invoke(HttpContext context, IUserService userService, IOpenIddictTokenManager tokenManager, IOpenIddictAuthorizationManager authorizationManager)
        {
            try
            {
                context.Request.EnableBuffering(); // Permite reposicionar o leitor do stream
                // leaveOpen keeps the request body usable after the reader is disposed; a buffer
                // size of -1 selects the reader's default.
                using var reader = new StreamReader(context.Request.Body, Encoding.UTF8, true, -1, leaveOpen: true);
                var body = await reader.ReadToEndAsync();

                // Any read failure is swallowed, so the request still proceeds, but "RequestBody"
                // is then missing from Items.
                context.Items["RequestBody"] = body;
                context.Request.Body.Position = 0; // Redefine para que o próximo middleware possa ler também
            }
            catch (Exception) { }

            var endpoint = context.GetEndpoint();
            // Takes the last space-separated part of the header, so "Bearer abc" gives "abc", a
            // value with no space is used whole, and a missing header gives null.
            var token = context.Request.Headers["Authorization"].FirstOrDefault()?.Split(" ").Last();
            var allowAnonymous = endpoint?.Metadata?.GetMetadata<IAllowAnonymous>();

            // Anonymous endpoints skip authentication only when no token is sent; a token on an
            // anonymous endpoint is still checked and can end in a 401.
            if (allowAnonymous != null && string.IsNullOrEmpty(token))
                await _next(context);
            else
            {
                await AttachUserToContext(context, userService, token, tokenManager, authorizationManager);

                // AttachUserToContext completes the response with 401 on a rejected reference
                // token, and calling the next middleware after that would write to a finished
                // response.
                if (context.Response.HasStarted)
                    return;

                //the next block of middleware
                await _next(context);
            }
        }

        /// <summary>
        /// Works in two stages: a local JWT check that returns early on success, then an OpenIddict
        /// stage. Exceptions in either stage are swallowed, so the caller sees only the side
        /// effects on context.
        /// </summary>
        async Task AttachUserToContext(HttpContext context, IUserService userService, string token, IOpenIddictTokenManager tokenManager, IOpenIddictAuthorizationManager authorizationManager)
        {
            if (!string.IsNullOrEmpty(token))
            {
                try
                {
                    JwtSecurityToken jwtToken;
                    var tokenHandler = new JwtSecurityTokenHandler();
                    var key = Encoding.ASCII.GetBytes(_appSettings.JWT.Secret);

                    // Checks the signature and, by the handler's defaults, the token lifetime,
                    // with zero clock skew so a token is rejected as soon as it expires; issuer
                    // and audience are not checked. A failure throws into the empty catch and
                    // moves on to the OpenIddict stage.
                    tokenHandler.ValidateToken(token, new TokenValidationParameters
                    {
                        ValidateIssuerSigningKey = true,
                        IssuerSigningKey = new SymmetricSecurityKey(key),
                        ValidateIssuer = false,
                        ValidateAudience = false,
                        ClockSkew = TimeSpan.Zero
                    }, out SecurityToken validatedToken);

                    jwtToken = (JwtSecurityToken)validatedToken;

                    //Captura o id do usuario no token gerado
                    var strId = jwtToken.Claims.FirstOrDefault(x => x.Type == "id")?.Value;
                    // A missing or non-numeric "id" claim falls through to the OpenIddict stage
                    // without an exception.
                    if (int.TryParse(strId, out var userId))
                    {
                        //Valida o usuario
                        var user = await userService.GetById(userId);

                        // An unknown user id also falls through to the OpenIddict stage.
                        if (user != null)
                        {
                            var headers = context.Request.Headers;

                            // Extrai claims do token, com fallback para o request.
                            var isSuperAdminStr = jwtToken.Claims.FirstOrDefault(x => x.Type == "isSuperAdmin")?.Value;
                            bool isSuperAdmin = false;
                            // A missing or unparsable claim leaves isSuperAdmin false.
                            if (!string.IsNullOrEmpty(isSuperAdminStr))
                                bool.TryParse(isSuperAdminStr, out isSuperAdmin);

                            var tokenUnitIdClaim = jwtToken.Claims.FirstOrDefault(x => x.Type == "unitId")?.Value;
                            int tokenUnitId = 0;
                            // A failed parse sets tokenUnitId to 0, the same as a missing claim.
                            if (!string.IsNullOrEmpty(tokenUnitIdClaim))
                                int.TryParse(tokenUnitIdClaim, out tokenUnitId);

                            // Define o unitId que deve ser usado nas requisições:
                            // - Se o token for de SuperAdmin, usa o unitId vindo do request (se fornecido), ou cai para o token;
                            // - Caso contrário, usa o unitId do token.
                            if (isSuperAdmin)
                            {
                                // Example: a super admin with header unitId "7" and token unitId
                                // "3" gets UnitId 7; a header of "abc", or several header values
                                // joined by a comma, fails to parse and gives 3.
                                if (headers.ContainsKey("unitId") && int.TryParse(headers["unitId"], out int requestUnitId))
                                {
                                    user.UnitId = requestUnitId;
                                }
                                else
                                {
                                    user.UnitId = tokenUnitId;
                                }
                            }
                            else
                            {
                                // For other users the request header is ignored.
                                user.UnitId = tokenUnitId;
                            }

                            // Armazena informações no contexto
                            context.Items["User"] = user;

                            // The principal carries every claim from the JWT, and the "jwt"
                            // authentication type makes IsAuthenticated true; returning here skips
                            // the OpenIddict stage.
                            var identity = new ClaimsIdentity(jwtToken.Claims, "jwt");
                            context.User = new ClaimsPrincipal(identity);
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            try
            {
                // Runs the OpenIddict validation handler; a failed result has a null Principal.
                var result = await context.AuthenticateAsync(OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme);
                var currentPrincipal = result?.Principal;

                if (currentPrincipal == null)
                {
                    // A token that the OpenIddict scheme rejected is treated as a reference id in
                    // the token store.
                    if (!string.IsNullOrEmpty(token))
                    {
                        try
                        {
                            var cancellationToken = context.RequestAborted;
                            var tokenEntry = await tokenManager.FindByReferenceIdAsync(token, cancellationToken);

                            // Each failed check sets 401 and completes the response, which makes
                            // Response.HasStarted true so Invoke stops.
                            if (tokenEntry == null)
                            {
                                context.Response.StatusCode = 401;
                                await context.Response.CompleteAsync();
                                return;
                            }

                            var expirationDate = await tokenManager.GetExpirationDateAsync(tokenEntry, cancellationToken);
                            // An entry with no expiration date is treated as not expired.
                            if ((expirationDate.HasValue) && (expirationDate.Value < DateTimeOffset.UtcNow))
                            {
                                context.Response.StatusCode = 401;
                                await context.Response.CompleteAsync();
                                return;
                            }

                            var tokenStatus = await tokenManager.GetStatusAsync(tokenEntry, cancellationToken);
                            if (tokenStatus != "valid")
                            {
                                context.Response.StatusCode = 401;
                                await context.Response.CompleteAsync();
                                return;
                            }

                            // Only an access token authenticates; a stored refresh token or
                            // authorization code is rejected.
                            if (!await tokenManager.HasTypeAsync(tokenEntry, OpenIddictConstants.TokenTypeIdentifiers.AccessToken, cancellationToken))
                            {
                                context.Response.StatusCode = 401;
                                await context.Response.CompleteAsync();
                                return;
                            }

                            // The authorization is optional; without one, the identity gets only
                            // the subject claim below.
                            var authorizationId = await tokenManager.GetAuthorizationIdAsync(tokenEntry, cancellationToken);
                            object authorizationEntry = null;
                            if (!string.IsNullOrEmpty(authorizationId))
                            {
                                authorizationEntry = await authorizationManager.FindByIdAsync(authorizationId, cancellationToken);
                            }

                            // The name and role claim types are set so that Identity.Name and
                            // IsInRole read ClaimTypes.Name and ClaimTypes.Role.
                            var claimsIdentity = new ClaimsIdentity(
                                "Bearer",
                                ClaimTypes.Name,
                                ClaimTypes.Role);

                            if (authorizationEntry != null)
                            {
                                // Takes the first property that exists, trying Claims, then
                                // Payload, then Properties.
                                var claimsProperty = authorizationEntry.GetType().GetProperty("Claims") ??
                                                     authorizationEntry.GetType().GetProperty("Payload") ??
                                                     authorizationEntry.GetType().GetProperty("Properties");

                                if (claimsProperty != null)
                                {
                                    var claimsCollection = claimsProperty.GetValue(authorizationEntry) as System.Collections.IEnumerable;
                                    if (claimsCollection != null)
                                    {
                                        // Members are resolved at run time, so an element without
                                        // a Type member throws at the first lookup and goes to the
                                        // catch block.
                                        foreach (dynamic claim in claimsCollection)
                                        {
                                            try
                                            {
                                                string claimType = claim.Type ?? claim.Name ?? claim.Key;
                                                string value = claim.Value ?? claim.ValueToString ?? claim.ValueString ?? claim.ToString();

                                                // A value with no type is stored as a Name claim.
                                                if (string.IsNullOrEmpty(claimType) && !string.IsNullOrEmpty(value))
                                                    claimType = ClaimTypes.Name;

                                                if (!string.IsNullOrEmpty(claimType) && value != null)
                                                    claimsIdentity.AddClaim(new Claim(claimType, value));
                                            }
                                            catch
                                            {
                                                // The element's ToString text becomes a Name claim
                                                // when member access fails.
                                                string fallbackValue = claim?.ToString();
                                                if (!string.IsNullOrEmpty(fallbackValue))
                                                    claimsIdentity.AddClaim(new Claim(ClaimTypes.Name, fallbackValue));
                                            }
                                        }
                                    }
                                }
                            }

                            try
                            {
                                // Any subject found is added as "sub" so the user lookup below can
                                // resolve it; reflection errors are ignored.
                                var subProp = tokenEntry.GetType().GetProperty("Subject") ?? tokenEntry.GetType().GetProperty("UserId") ?? tokenEntry.GetType().GetProperty("PrincipalId");
                                var subValue = subProp?.GetValue(tokenEntry)?.ToString();
                                if (!string.IsNullOrEmpty(subValue))
                                {
                                    claimsIdentity.AddClaim(new Claim("sub", subValue));
                                }
                            }
                            catch { }

                            currentPrincipal = new ClaimsPrincipal(claimsIdentity);

                            context.User = currentPrincipal;
                            context.Items["IsOpenIddictToken"] = true;
                        }
                        catch
                        {
                            // Any exception from the store lookups rejects the request with 401.
                            context.Response.StatusCode = 401;
                            await context.Response.CompleteAsync();
                            return;
                        }
                    }
                    else
                    {
                        // No token and no principal: the request continues unauthenticated, with
                        // no User item.
                        return;
                    }
                }

                // "id" is preferred over "sub"; a principal with id "12" and sub "abc" resolves to
                // 12.
                var openIdId = currentPrincipal.FindFirst("id")?.Value ?? currentPrincipal.FindFirst("sub")?.Value;

                if (!string.IsNullOrEmpty(openIdId))
                {
                    // A non-numeric subject sets no User item, but a context.User set by the
                    // reference path above stays in place.
                    if (!int.TryParse(openIdId, out var openIdUserId)) return;

                    var openIdUser = await userService.GetById(openIdUserId);

                    // When the user is not found, Items["User"] stays unset, even if context.User
                    // was already set.
                    if (openIdUser != null)
                    {
                        context.Items["User"] = openIdUser;
                        context.Items["IsOpenIddictToken"] = true;
                        context.User = currentPrincipal;
                    }
                }
            }
            catch
            {
                // Ignora erros do OpenIddict
            }
        }
    }
}
