namespace MiriMex.Authenticator.TokenValidation.Models.ContextGeneral
{
    /// <summary>
    /// A token the authenticator program issued and stored; the filter looks it up by Token.
    /// </summary>
    public class AuthStoredJwt
    {
        public int Id { get; set; }
        public string Token { get; set; }
        /// <summary>
        /// UTC.
        /// </summary>
        public DateTime ExpirationDate { get; set; }
    }
}
