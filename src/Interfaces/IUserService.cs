/*
 * Loads a user by numeric id, optionally given the acting user.
 */
using PELVAVIOAuthenticatorDB.Models.User;

namespace MiriMex.Authenticator.TokenValidation.Interfaces
{
    public interface IUserService
    {
        Task<UserDTO> GetById(int id, UserDTO currentUser = null);
    }
}
