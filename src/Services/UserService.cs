/*
 * Maps a user row to a UserDTO by primary key.
 */
using Microsoft.EntityFrameworkCore;
using PELVAVIOAuthenticatorDB.Models.User;
using MiriMex.Authenticator.TokenValidation.Interfaces;
using MiriMex.Authenticator.TokenValidation.Models;

namespace MiriMex.Authenticator.TokenValidation.Services
{
    public class UserService : IUserService
    {
        private readonly IAuthApplicationDbContext _context;

        public UserService(IAuthApplicationDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Null when no user has that id.
        /// </summary>
        public async Task<UserDTO> GetById(int id, UserDTO currentUser = null)
        {
            var user = await _context.AuthUsers.FirstOrDefaultAsync(u => u.Id == id);
            // Only Id is copied, so UnitId keeps int's default of 0; a missing row yields null
            // rather than throwing.
            return user == null ? null : new UserDTO { Id = user.Id };
        }
    }
}
