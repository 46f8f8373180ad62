namespace MiriMex.Authenticator.TokenValidation
{
    /// <summary>
    /// Settings bound from the "AppSettings" section by AddDependency.
    /// </summary>
    public class TokenValidationAppSettings
    {
        public JwtSettings JWT { get; set; }

        /// <summary>
        /// Shared secret that signs the tokens the authenticator program issues.
        /// </summary>
        public class JwtSettings
        {
            public string Secret { get; set; }
        }
    }
}
