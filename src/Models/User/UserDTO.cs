namespace PELVAVIOAuthenticatorDB.Models.User
{
    /// <summary>
    /// The caller's user as the middleware puts it into HttpContext.Items["User"].
    /// </summary>
    public class UserDTO
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
    }
}
