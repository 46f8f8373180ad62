/*
 * Database row for a user, identified only by its key.
 */
namespace MiriMex.Authenticator.TokenValidation.Models.ContextGeneral
{
    public class AuthUser
    {
        public int Id { get; set; }
    }
}
