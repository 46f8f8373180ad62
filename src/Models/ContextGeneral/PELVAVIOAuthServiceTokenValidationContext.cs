/*
 * EF Core context over the shared database: its DbSet properties register stored tokens, units,
 * users and OpenIddict's entities, so EnsureCreated builds tables for all of them.
 */
using Microsoft.EntityFrameworkCore;
using OpenIddict.EntityFrameworkCore.Models;

namespace MiriMex.Authenticator.TokenValidation.Models.ContextGeneral
{
    /// <summary>
    /// The database the authenticator program shares; its model is the schema.
    /// </summary>
    public class PELVAVIOAuthServiceTokenValidationContext : DbContext, IAuthApplicationDbContext
    {
        public PELVAVIOAuthServiceTokenValidationContext(DbContextOptions<PELVAVIOAuthServiceTokenValidationContext> options)
            : base(options)
        {
        }

        public DbSet<AuthStoredJwt> AuthStoredJwts { get; set; }
        public DbSet<AuthUnit> AuthUnits { get; set; }
        public DbSet<AuthUser> AuthUsers { get; set; }
        /// <summary>
        /// OpenIddict's application, authorization, scope and token entities map into this same
        /// model.
        /// </summary>
        public DbSet<OpenIddictEntityFrameworkCoreApplication> OpenIddictApplications { get; set; }
        public DbSet<OpenIddictEntityFrameworkCoreAuthorization> OpenIddictAuthorizations { get; set; }
        public DbSet<OpenIddictEntityFrameworkCoreScope> OpenIddictScopes { get; set; }
        public DbSet<OpenIddictEntityFrameworkCoreToken> OpenIddictTokens { get; set; }

        /// <summary>
        /// Returns the context itself, so code holding the interface can reach DbContext members
        /// such as Database and SaveChangesAsync.
        /// </summary>
        public DbContext Instance => this;
    }
}
