/*
 * Exposes the entity sets that the token checks and the OpenIddict stores need, through an
 * interface that the postgres setup maps to PELVAVIOAuthServiceTokenValidationContext.
 * AuthStoredJwts backs the stored-token lookup and AuthUnits backs the key check.
 */
using Microsoft.EntityFrameworkCore;
using OpenIddict.EntityFrameworkCore.Models;
using MiriMex.Authenticator.TokenValidation.Models.ContextGeneral;

namespace MiriMex.Authenticator.TokenValidation.Models
{
    public interface IAuthApplicationDbContext : IDbContext
    {
        DbSet<AuthStoredJwt> AuthStoredJwts { get; set; }
        DbSet<AuthUnit> AuthUnits { get; set; }
        DbSet<AuthUser> AuthUsers { get; set; }
        DbSet<OpenIddictEntityFrameworkCoreApplication> OpenIddictApplications { get; set; }
        DbSet<OpenIddictEntityFrameworkCoreAuthorization> OpenIddictAuthorizations { get; set; }
        DbSet<OpenIddictEntityFrameworkCoreScope> OpenIddictScopes { get; set; }
        DbSet<OpenIddictEntityFrameworkCoreToken> OpenIddictTokens { get; set; }
    }
}
