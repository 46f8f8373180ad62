/*
 * Reads, checks and deletes stored tokens; the bearer filter deletes only those that fail the
 * check.
 */
using MiriMex.Authenticator.TokenValidation.Models.ContextGeneral;

namespace MiriMex.Authenticator.TokenValidation.Interfaces
{
    public interface IJwtService
    {
        Task<AuthStoredJwt> GetTokenFromDbAsync(string token);
        bool IsStoredJwtValid(AuthStoredJwt jwt);

        Task RemoveTokenFromDbAsync(string token);
    }
}
