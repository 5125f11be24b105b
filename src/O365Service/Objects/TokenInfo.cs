/*
 * Token string and its UTC expiry as produced by UserService.
 */
namespace O365Service.Objects
{
    public class TokenInfo
    {
        public string Token { get; set; }
        public DateTime ExpiresAt { get; set; }
    
    }
}
