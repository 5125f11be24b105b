/*
 * Holds the Secret string that UserService turns into the HMAC key for signing tokens.
 */
namespace O365Service.Helpers
{

    public class AppSettings
    {
        public string Secret { get; set; }
    }
}
