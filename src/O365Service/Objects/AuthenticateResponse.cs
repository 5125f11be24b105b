/*
 * Read-only login result that copies the token string and its expiry from a TokenInfo.
 */
namespace O365Service.Objects
{
    public class AuthenticateResponse
    {
        public string Token { get; }
        public DateTime ExpiresAt { get; }

        public AuthenticateResponse(TokenInfo token)
        {
            Token = token.Token;
            ExpiresAt = token.ExpiresAt;
        }
    }
}
