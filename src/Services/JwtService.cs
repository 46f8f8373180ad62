/*
 * Looks up, checks and deletes stored tokens by their exact string through the shared context.
 */
using Microsoft.EntityFrameworkCore;
using MiriMex.Authenticator.TokenValidation.Interfaces;
using MiriMex.Authenticator.TokenValidation.Models;
using MiriMex.Authenticator.TokenValidation.Models.ContextGeneral;

namespace MiriMex.Authenticator.TokenValidation.Services
{
    public class JwtService : IJwtService
    {
        private readonly IAuthApplicationDbContext _context;

        public JwtService(IAuthApplicationDbContext context)
        {
            _context = context;
        }

        public Task<AuthStoredJwt> GetTokenFromDbAsync(string token)
        {
            return _context.AuthStoredJwts.FirstOrDefaultAsync(j => j.Token == token);
        }

        public bool IsStoredJwtValid(AuthStoredJwt jwt)
        {
            // The expiry must be strictly later than now, so a token stored with an expiry one
            // minute ago, or exactly now, is invalid; it is compared to UtcNow, so ExpirationDate
            // must be UTC.
            return jwt.ExpirationDate > DateTime.UtcNow;
        }

        public async Task RemoveTokenFromDbAsync(string token)
        {
            var storedJwt = await GetTokenFromDbAsync(token);
            // An unknown token is a no-op; if several rows share the token, only the first match
            // is removed.
            if (storedJwt != null)
            {
                _context.AuthStoredJwts.Remove(storedJwt);
                await _context.Instance.SaveChangesAsync();
            }
        }
    }
}
