/*
 * On each request, a bearer token that validates puts the user from IUserService.GetById into
 * context.Items["User"] before the next middleware runs. ReadUserId does the check for both Invoke
 * and ValidateToken: a symmetric key from the ASCII bytes of AppSettings.Secret, no issuer or
 * audience check and zero clock skew, then an int read from the "id" claim. Any failure gives
 * null. The settings sit in a static field that the constructor sets.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Text;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using O365Service.Services;

namespace O365Service.Helpers;

public class JwtMiddleware
{
    private readonly RequestDelegate _next;
    private static AppSettings _appSettings;

    public JwtMiddleware(RequestDelegate next, IOptions<AppSettings> appSettings)
    {
        _next = next;
        _appSettings = appSettings.Value;
    }

    public async Task Invoke(HttpContext context, IUserService userService)
    {
        // Takes the text after the last space, so "Bearer abc" gives "abc", and a header with no
        // space is used whole.
        var token = context.Request.Headers["Authorization"].FirstOrDefault()?.Split(" ").Last();
        var userId = ReadUserId(token);
        if (userId != null)
        {
            context.Items["User"] = userService.GetById(userId.Value);
        }

        await _next(context);
    }

    /// <summary>True only for an unexpired token signed with AppSettings.Secret.</summary>
    public static bool ValidateToken(string token)
    {
        return ReadUserId(token) != null;
    }

    private static int? ReadUserId(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        try
        {
            var tokenHandler = new JwtSecurityTokenHandler();
            tokenHandler.ValidateToken(token, new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(_appSettings.Secret)),
                ValidateIssuer = false,
                ValidateAudience = false,
                ClockSkew = TimeSpan.Zero
            }, out SecurityToken validatedToken);

            var jwtToken = (JwtSecurityToken)validatedToken;
            return int.Parse(jwtToken.Claims.First(x => x.Type == "id").Value);
        }
        catch
        {
            return null;
        }
    }
}
