/*
 * Registers the token-validation services at startup from configuration. AddDependency adds the
 * memory cache, then AddServices binds the AppSettings section to TokenValidationAppSettings and
 * picks each connection string from a top-level key, falling back to AppSettings. It logs only
 * whether each string is set. The EF Core context, which the filters and the OpenIddict stores
 * resolve, is registered only for the postgres provider, while the user and JWT services are
 * always added. OpenIddict's server and validation are added unless the host's assembly is
 * PELVAVIOAuthenticator.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MiriMex.Authenticator.TokenValidation.Interfaces;
using MiriMex.Authenticator.TokenValidation.Models;
using MiriMex.Authenticator.TokenValidation.Models.ContextGeneral;
using MiriMex.Authenticator.TokenValidation.Services;
using Microsoft.IdentityModel.Tokens;
using System.Text;

namespace MiriMex.Authenticator.TokenValidation.Configurations.DependencyInjection
{
    public static class DI_AuthenticatorTokenValidationMiddleware
    {
        public static void AddDependency(this IServiceCollection services, IConfiguration configuration)
        {
            // Adds cache
            services.AddMemoryCache();
            AddServices(services, configuration);
        }

       
        private static void AddServices(IServiceCollection services, IConfiguration configuration)
        {
            IConfigurationSection appSettingsSection = configuration.GetSection("AppSettings");
            services.AddOptions();
            // Binding the section lets TokenValidationAppSettings be injected as options holding
            // the values under AppSettings.
            services.Configure<TokenValidationAppSettings>(appSettingsSection);
            var databaseProvider = appSettingsSection["DatabaseProvider"];
            // A whitespace-only top-level value counts as unset: with
            // DB_PGSQL_TNTAUTHENTICATOR_CONNECTION_STRING blank, the value comes from
            // AppSettings:ConnectionStringPELVAVIOAuthenticatorPG.
            var connectionStringPG = !string.IsNullOrWhiteSpace(configuration["DB_PGSQL_TNTAUTHENTICATOR_CONNECTION_STRING"])
                ? configuration["DB_PGSQL_TNTAUTHENTICATOR_CONNECTION_STRING"]
                : appSettingsSection["ConnectionStringPELVAVIOAuthenticatorPG"];

            var connectionStringMS = !string.IsNullOrWhiteSpace(configuration["DB_MSSQL_TNTAUTHENTICATOR_CONNECTION_STRING"])
                ? configuration["DB_MSSQL_TNTAUTHENTICATOR_CONNECTION_STRING"]
                : appSettingsSection["ConnectionStringPELVAVIOAuthenticatorMS"];

            var hospitalFilesConnectionString = !string.IsNullOrWhiteSpace(configuration["DB_HOSPITALFILES_CONNECTION_STRING"])
                ? configuration["DB_HOSPITALFILES_CONNECTION_STRING"]
                : appSettingsSection["HospitalFilesDBConnectionString"];

            var startManagerConnectionString = !string.IsNullOrWhiteSpace(configuration["DB_STARTMANAGER_CONNECTION_STRING"])
                ? configuration["DB_STARTMANAGER_CONNECTION_STRING"]
                : appSettingsSection["StartManagerDBConnectionString"];
            // Logs <configured> or <not set> instead of the string itself, so connection details
            // stay out of the console.
            Console.WriteLine("Using PELVAVIOAuthenticator connectionStringPG: " + (string.IsNullOrWhiteSpace(connectionStringPG) ? "<not set>" : "<configured>"));
            Console.WriteLine("Using PELVAVIOAuthenticator connectionStringMS: " + (string.IsNullOrWhiteSpace(connectionStringMS) ? "<not set>" : "<configured>"));
            Console.WriteLine("Using HospitalFilesDB connectionString: " + (string.IsNullOrWhiteSpace(hospitalFilesConnectionString) ? "<not set>" : "<configured>"));
            Console.WriteLine("Using StartManagerDB connectionString: " + (string.IsNullOrWhiteSpace(startManagerConnectionString) ? "<not set>" : "<configured>"));
            
            // The comparison is exact and case-sensitive, so "Postgres" or any other value
            // registers no context, and the key filter and the OpenIddict stores then cannot
            // resolve one.
            if (databaseProvider == "postgres")
            {
                // The context is registered against the interface, so resolving
                // IAuthApplicationDbContext yields this context. The context and its options are
                // both scoped, one instance per request scope.
                services.AddDbContext<
                IAuthApplicationDbContext,
                PELVAVIOAuthServiceTokenValidationContext>(options =>
                    {
                        options.UseNpgsql(connectionStringPG);

                        // Register the entity sets needed by OpenIddict.
                        // Note: use the generic overload if you need to replace the default OpenIddict entities.
                        options.UseOpenIddict();
                    }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);
            }

            services.AddScoped<IUserService, UserService>();
            services.AddScoped<IJwtService, JwtService>();

            // The entry assembly can be null in some hosts, and then the name of this library's
            // own assembly is used.
            string projectName = Assembly.GetEntryAssembly()?.GetName().Name ?? Assembly.GetExecutingAssembly()?.GetName().Name;
            // The match ignores case: an entry assembly named pelvavioauthenticator skips
            // OpenIddict, while any other name, or none, registers it.
            if (string.IsNullOrEmpty(projectName) || !string.Equals(projectName, "PELVAVIOAuthenticator", StringComparison.OrdinalIgnoreCase))
            {
                // Register the OpenIddict services, including the default Entity Framework stores.
                services.AddOpenIddict()
                    .AddCore(options =>
                    {
                        options.UseEntityFrameworkCore()
                               .UseDbContext<PELVAVIOAuthServiceTokenValidationContext>();
                    })
                    .AddServer(options =>
                    {
                        options.SetTokenEndpointUris("connect/token"); // Set the path to the token endpoint (relative or absolute)
                        options.AllowClientCredentialsFlow(); // Enable client credentials grant type.
                        // Clients may call the token endpoint without a client id under the client
                        // credentials flow.
                        options.AcceptAnonymousClients();

                        // Add a symmetric key, allowing the server and the validation system to share the same signing key
                        string? jwtSecret = configuration["AppSettings:JWT:Secret"];
                        // Without a secret no symmetric key is added; Encoding.ASCII turns each
                        // non-ASCII character into a question-mark byte.
                        if (!string.IsNullOrEmpty(jwtSecret))
                        {
                            byte[] secretBytes = Encoding.ASCII.GetBytes(jwtSecret);
                            options.AddSigningKey(new SymmetricSecurityKey(secretBytes));
                        }

                        // Encryption and signing of tokens
                        options.AddEphemeralEncryptionKey();
                        // Ephemeral keys live in memory and change on each restart, so tokens they
                        // protect do not outlast the process.
                        options.AddEphemeralSigningKey();

                        // Enable use of reference tokens to store the token payload in the database instead of returning it to the user
                        options.UseReferenceAccessTokens();

                        // With reference tokens the client gets only an identifier, and the
                        // payload kept in the database stays unencrypted.
                        options.DisableAccessTokenEncryption();
                        
                        // Register the issuer URL if it's configured.
                        string? issuerUrl = !string.IsNullOrEmpty(configuration["JWT_Issuer"]) ? configuration["JWT_Issuer"] : configuration["AppSettings:JWT:Issuer"];
                        // The server sets an issuer only when the value parses as an absolute URI,
                        // so a relative value such as "auth" is ignored here.
                        if (!string.IsNullOrEmpty(issuerUrl) && Uri.TryCreate(issuerUrl, UriKind.Absolute, out var uri))
                        {
                            options.SetIssuer(uri);
                        }
                    })
                    .AddValidation(options =>
                    {
                        // This uses the same lookup as the server, with JWT_Issuer winning over
                        // AppSettings:JWT:Issuer, but here the string is passed on without the
                        // absolute-URI check.
                        string? issuerUrl = !string.IsNullOrEmpty(configuration["JWT_Issuer"]) ? configuration["JWT_Issuer"] : configuration["AppSettings:JWT:Issuer"];
                        if (!string.IsNullOrEmpty(issuerUrl))
                        {
                            options.SetIssuer(issuerUrl);
                        }

                        // Register the OpenIddict validation components.
                        options.UseLocalServer();

                        // Register the ASP.NET Core host.
                        options.UseAspNetCore();
                    });
            }
        }
    }
}
