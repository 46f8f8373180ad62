/*
 * Integration tests that drive the example app over HTTP: each test seeds rows through the app's
 * own services, sends requests to /me or /unit, and checks status codes and echoed JSON. Helpers
 * build the inputs: AddAsync saves an entity, SignedToken signs a JWT with the configured secret,
 * UserWithStoredTokenAsync combines both, ReferenceTokenAsync creates an OpenIddict token row, and
 * PostMeAsync builds the request. All tests in the class share one factory and client, so each
 * test relies only on rows it created, told apart by fresh ids or GUIDs.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using MiriMex.Authenticator.TokenValidation.Models;
using MiriMex.Authenticator.TokenValidation.Models.ContextGeneral;
using OpenIddict.Abstractions;
using Xunit;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace MiriMex.Authenticator.TokenValidation.Tests
{
    /// <summary>
    /// Runs the example app against the PostgreSQL that .ci/postgres starts; each test makes its own rows.
    /// </summary>
    public class TokenValidationTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly WebApplicationFactory<Program> _factory;
        private readonly HttpClient _client;

        public TokenValidationTests(WebApplicationFactory<Program> factory)
        {
            _factory = factory;
            // One client serves all tests, and its requests go to the in-memory test server.
            _client = factory.CreateClient();
        }

        [Fact]
        public async Task SignedToken_StoredAndUnexpired_AttachesUserUnitAndBody()
        {
            // The stored row expires in an hour, matching the JWT's own lifetime, so both checks
            // pass.
            var (userId, token) = await UserWithStoredTokenAsync(isSuperAdmin: false, DateTime.UtcNow.AddHours(1));

            var response = await PostMeAsync(token, body: "{\"note\":\"hello\"}");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var json = await response.Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal(userId, json.GetProperty("id").GetInt32());
            // The 3 comes from the unitId claim that SignedToken writes, not from the database
            // user.
            Assert.Equal(3, json.GetProperty("unitId").GetInt32());
            // The raw request body comes back as a JSON string, not as a parsed object.
            Assert.Equal("{\"note\":\"hello\"}", json.GetProperty("body").GetString());
        }

        [Fact]
        public async Task UnitIdHeader_ChoosesTheUnitOnlyForSuperAdmin()
        {
            var (_, superAdminToken) = await UserWithStoredTokenAsync(isSuperAdmin: true, DateTime.UtcNow.AddHours(1));
            var (_, userToken) = await UserWithStoredTokenAsync(isSuperAdmin: false, DateTime.UtcNow.AddHours(1));

            // Both requests send unitId: 9, but only the super admin's token, with isSuperAdmin
            // True, switches to that unit; the other keeps the claim's 3.
            var superAdmin = await (await PostMeAsync(superAdminToken, unitIdHeader: "9")).Content.ReadFromJsonAsync<JsonElement>();
            var user = await (await PostMeAsync(userToken, unitIdHeader: "9")).Content.ReadFromJsonAsync<JsonElement>();

            Assert.Equal(9, superAdmin.GetProperty("unitId").GetInt32());
            Assert.Equal(3, user.GetProperty("unitId").GetInt32());
        }

        [Fact]
        public async Task AuthorizePELVAVIO_RefusesMissingUnstoredAndExpiredTokens()
        {
            // A null token means PostMeAsync sends no Authorization header.
            Assert.Equal(HttpStatusCode.Unauthorized, (await PostMeAsync(null)).StatusCode);

            var user = await AddAsync(new AuthUser());
            // The token is correctly signed but never saved to AuthStoredJwts, so only the
            // stored-token lookup can refuse it.
            var unstored = await PostMeAsync(SignedToken(user.Id, isSuperAdmin: false));
            Assert.Equal(HttpStatusCode.Unauthorized, unstored.StatusCode);
            Assert.Equal("JWT not found in cache", (await unstored.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());

            // The JWT itself is valid for an hour and only the stored expiry is past, so the
            // stored row decides.
            var (_, expiredToken) = await UserWithStoredTokenAsync(isSuperAdmin: false, DateTime.UtcNow.AddMinutes(-1));
            var expired = await PostMeAsync(expiredToken);
            Assert.Equal(HttpStatusCode.Unauthorized, expired.StatusCode);
            using var scope = _factory.Services.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
            // Refusing an expired token also deletes its stored row.
            Assert.False(await context.AuthStoredJwts.AnyAsync(j => j.Token == expiredToken));
        }

        [Fact]
        public async Task ReferenceToken_AdmitsOnlyAValidUnexpiredStoredAccessToken()
        {
            var user = await AddAsync(new AuthUser());

            // The token's Subject becomes the user id that the endpoint echoes.
            var valid = await PostMeAsync(await ReferenceTokenAsync(user.Id, Statuses.Valid, DateTimeOffset.UtcNow.AddHours(1)));
            Assert.Equal(HttpStatusCode.OK, valid.StatusCode);
            Assert.Equal(user.Id, (await valid.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32());

            var revoked = await ReferenceTokenAsync(user.Id, Statuses.Revoked, DateTimeOffset.UtcNow.AddHours(1));
            var expired = await ReferenceTokenAsync(user.Id, Statuses.Valid, DateTimeOffset.UtcNow.AddMinutes(-1));
            var refresh = await ReferenceTokenAsync(user.Id, Statuses.Valid, DateTimeOffset.UtcNow.AddHours(1), TokenTypeHints.RefreshToken);
            // Four refusals: revoked status, past expiry, refresh rather than access type, and a
            // well-formed id with no row.
            foreach (var token in new[] { revoked, expired, refresh, Guid.NewGuid().ToString("N") })
            {
                Assert.Equal(HttpStatusCode.Unauthorized, (await PostMeAsync(token)).StatusCode);
            }
        }

        [Fact]
        public async Task AuthorizePELVAVIOKey_AdmitsOnlyAKnownUnitKey()
        {
            var unit = await AddAsync(new AuthUnit { Uniqueidentifier = Guid.NewGuid().ToString() });

            // The unit key travels as the key query parameter; an unknown GUID and a missing key
            // both get 401.
            Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("/unit?key=" + unit.Uniqueidentifier)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await _client.GetAsync("/unit?key=" + Guid.NewGuid())).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await _client.GetAsync("/unit")).StatusCode);
        }

        private async Task<T> AddAsync<T>(T entity) where T : class
        {
            // A fresh scope per call gives a short-lived context; after SaveChangesAsync EF Core
            // has filled in the generated Id, which callers read from the returned entity.
            using var scope = _factory.Services.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>().Instance;
            context.Add(entity);
            await context.SaveChangesAsync();
            return entity;
        }

        /// <summary>
        /// An HS256 token signed with the example's JWT:Secret, as the authenticator program issues it, with unit 3.
        /// </summary>
        private string SignedToken(int userId, bool isSuperAdmin)
        {
            // Reads the same AppSettings:JWT:Secret the app is configured with, so the token's
            // HS256 signature matches.
            var secret = _factory.Services.GetRequiredService<IConfiguration>()["AppSettings:JWT:Secret"];
            // Claim values are strings, so isSuperAdmin becomes True or False.
            var token = new JwtSecurityToken(
                claims: new[] { new Claim("id", userId.ToString()), new Claim("unitId", "3"), new Claim("isSuperAdmin", isSuperAdmin.ToString()) },
                expires: DateTime.UtcNow.AddHours(1),
                signingCredentials: new SigningCredentials(new SymmetricSecurityKey(Encoding.ASCII.GetBytes(secret)), SecurityAlgorithms.HmacSha256));
            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        private async Task<(int UserId, string Token)> UserWithStoredTokenAsync(bool isSuperAdmin, DateTime storedExpiration)
        {
            var user = await AddAsync(new AuthUser());
            var token = SignedToken(user.Id, isSuperAdmin);
            // The stored expiry is independent of the JWT's exp claim, which lets a test expire
            // one without the other.
            await AddAsync(new AuthStoredJwt { Token = token, ExpirationDate = storedExpiration });
            return (user.Id, token);
        }

        /// <summary>
        /// A reference token whose payload this app cannot read, as when another server issued it.
        /// </summary>
        private async Task<string> ReferenceTokenAsync(int userId, string status, DateTimeOffset expiration, string type = TokenTypeHints.AccessToken)
        {
            using var scope = _factory.Services.CreateScope();
            // The "N" format gives 32 hex digits with no hyphens, and this is the only string the
            // client sends.
            var referenceId = Guid.NewGuid().ToString("N");
            // The payload is not a JWT, so the reference id the client sends carries no user data;
            // the tests expect the user to come from the stored row's Subject.
            await scope.ServiceProvider.GetRequiredService<IOpenIddictTokenManager>().CreateAsync(new OpenIddictTokenDescriptor
            {
                ReferenceId = referenceId,
                Subject = userId.ToString(),
                Type = type,
                Status = status,
                ExpirationDate = expiration,
                Payload = "issued-by-another-server"
            });
            return referenceId;
        }

        private Task<HttpResponseMessage> PostMeAsync(string token, string unitIdHeader = null, string body = "{}")
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/me") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            // A null token omits the header entirely, which differs from sending an empty bearer
            // value.
            if (token != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            if (unitIdHeader != null)
            {
                // This custom header is named unitId; the tests above expect it to count only for
                // super admins.
                request.Headers.Add("unitId", unitIdHeader);
            }
            return _client.SendAsync(request);
        }
    }
}
