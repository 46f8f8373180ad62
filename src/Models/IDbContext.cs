/*
 * Gives access to the underlying EF Core DbContext, with disposal, behind an interface.
 */
using Microsoft.EntityFrameworkCore;

namespace MiriMex.Authenticator.TokenValidation.Models
{
    public interface IDbContext : IDisposable
    {
        DbContext Instance { get; }
    }
}
