namespace MiriMex.Authenticator.TokenValidation.Models.ContextGeneral
{
    /// <summary>
    /// A unit whose Uniqueidentifier is the key that [AuthorizePELVAVIOKey] accepts.
    /// </summary>
    public class AuthUnit
    {
        public int Id { get; set; }
        public string Uniqueidentifier { get; set; }
    }
}
