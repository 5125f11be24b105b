/*
 * Authenticates login requests against one in-memory user and issues a signed JWT on success.
 * Authenticate looks the user up by exact username and password and returns null when nothing
 * matches. Otherwise it builds the token through generateJwtToken, using the Secret from
 * AppSettings.
 */
using Microsoft.Extensions.Options;
using O365Service.Entities;
using O365Service.Helpers;
using O365Service.Objects;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;

namespace O365Service.Services
{
    public interface IUserService
    {
        AuthenticateResponse Authenticate(AuthenticateRequest model);
        IEnumerable<User> GetAll();
        User GetById(int id);
        
    }
  

    public class UserService : IUserService
    {
        private readonly AppSettings _appSettings;
        
        private List<User> _users = new List<User>
        {
            new User { Id = 1, FirstName = "admin", LastName = "admin", Username = "admin", Password = "<ADMIN_PASSWORD>" }
        };

        public UserService(IOptions<AppSettings> appSettings)
        {
            _appSettings = appSettings.Value;
        }
    

        public AuthenticateResponse Authenticate(AuthenticateRequest model)
        {
            // Both fields are compared exactly and case-sensitively. SingleOrDefault throws if two
            // entries ever share the same username and password.
            var user = _users.SingleOrDefault(x => x.Username == model.Username && x.Password == model.Password);

            
            if (user == null) return null;

            var tokenInfo = generateJwtToken(user);

            return new AuthenticateResponse(tokenInfo);
        }

        public IEnumerable<User> GetAll()
        {
            return _users;
        }

        public User GetById(int id)
        {
            return _users.FirstOrDefault(x => x.Id == id);
        }

        // helper methods

        private TokenInfo generateJwtToken(User user)
        {
            var tokenHandler = new JwtSecurityTokenHandler();
            // Secret is encoded as ASCII bytes and used as the HMAC-SHA256 key, so a null Secret
            // makes GetBytes throw.
            var key = Encoding.ASCII.GetBytes(_appSettings.Secret);
            // The token carries only an "id" claim and expires one day after it is issued.
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[] { new Claim("id", user.Id.ToString()) }),
                Expires = DateTime.UtcNow.AddDays(1),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256Signature)
            };
            var token = tokenHandler.CreateToken(tokenDescriptor);

            // ExpiresAt comes from the written token's ValidTo, so it matches the expiry that
            // clients see in the token.
            var tokenInfo = new TokenInfo
            {
                Token = tokenHandler.WriteToken(token),
                ExpiresAt = token.ValidTo
            };

            return tokenInfo;
        }
    }
}
