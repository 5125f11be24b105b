/*
 * Runs xUnit tests against a running service through the shared `ServiceFixture`, covering
 * sign-in, the bearer-protected user list, CORS preflight, token validation and the hub
 * connection. Each test awaits `EnsureRunning` first, then uses the fixture's `HttpClient`,
 * `SignIn` or `ConnectHub` helpers. The private `Token` helper signs HS256 JWTs with a chosen
 * secret and expiry. That lets tests make tokens the service should accept and tokens it should
 * refuse, without going through sign-in.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using O365Service.Helpers;

namespace O365Service.Tests;

[Collection("service")]
public class UsersTests
{
    private readonly ServiceFixture _service;

    public UsersTests(ServiceFixture service)
    {
        _service = service;
    }

    [Fact]
    public async Task SignIn_GivesATokenThatValidates_AndAWrongPasswordGivesNone()
    {
        await _service.EnsureRunning();

        var token = await _service.SignIn();
        // The token from a real sign-in must also pass the same static validator the service uses.
        Assert.True(JwtMiddleware.ValidateToken(token));

        // A wrong password gives 400 with a readable message, not 401.
        var wrong = await _service.Http.PostAsJsonAsync("users/authenticate", new { username = "admin", password = "wrong" });
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        Assert.Contains("Username or password is incorrect", await wrong.Content.ReadAsStringAsync());

        // With the password field left out, the request is still refused with 400, and the body
        // must name the missing field.
        var missing = await _service.Http.PostAsJsonAsync("users/authenticate", new { username = "admin" });
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        Assert.Contains("Password", await missing.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ListUsers_OnlyWithAValidBearerToken()
    {
        await _service.EnsureRunning();
        var request = new HttpRequestMessage(HttpMethod.Get, "users");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _service.SignIn());

        var listed = await _service.Http.SendAsync(request);
        var body = await listed.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, listed.StatusCode);
        Assert.Contains("\"username\":\"admin\"", body);
        // The listing must never echo the stored admin password back.
        Assert.DoesNotContain(ServiceFixture.AdminPassword, body);

        var anonymous = await _service.Http.GetAsync("users");
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Contains("Unauthorized", await anonymous.Content.ReadAsStringAsync());

        var forged = new HttpRequestMessage(HttpMethod.Get, "users");
        // This token has a valid expiry but a different signing secret, so only the signature
        // check can reject it.
        forged.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token("another-secret-of-thirty-two-bytes-or-more", DateTime.UtcNow.AddHours(1)));
        Assert.Equal(HttpStatusCode.Unauthorized, (await _service.Http.SendAsync(forged)).StatusCode);
    }

    [Fact]
    public async Task CrossSiteRequests_AreAllowedOnlyFromTheListedOrigins()
    {
        await _service.EnsureRunning();

        async Task<string> AllowedOrigin(string origin)
        {
            var preflight = new HttpRequestMessage(HttpMethod.Options, "users/authenticate");
            preflight.Headers.Add("Origin", origin);
            preflight.Headers.Add("Access-Control-Request-Method", "POST");
            preflight.Headers.Add("Access-Control-Request-Headers", "content-type");
            var response = await _service.Http.SendAsync(preflight);
            // Returns null when the response carries no allow-origin header; several values are
            // joined with commas.
            return response.Headers.TryGetValues("Access-Control-Allow-Origin", out var values) ? string.Join(",", values) : null;
        }

        // A listed origin is echoed back exactly, while an unlisted one gets no header at all.
        Assert.Equal("https://localhost", await AllowedOrigin("https://localhost"));
        Assert.Null(await AllowedOrigin("https://elsewhere.example"));
    }

    [Fact]
    public async Task ValidateToken_RefusesExpiredForeignAndMalformedTokens()
    {
        await _service.EnsureRunning();
        // Reads the same secret the service signs with, from the appsettings.json placed next to
        // the test assembly.
        var secret = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build()["AppSettings:Secret"];

        Assert.True(JwtMiddleware.ValidateToken(Token(secret, DateTime.UtcNow.AddMinutes(5))));
        // Expired only five seconds ago, so this is refused only if validation allows less than
        // five seconds of clock skew.
        Assert.False(JwtMiddleware.ValidateToken(Token(secret, DateTime.UtcNow.AddSeconds(-5))));
        Assert.False(JwtMiddleware.ValidateToken(Token("another-secret-of-thirty-two-bytes-or-more", DateTime.UtcNow.AddMinutes(5))));
        Assert.False(JwtMiddleware.ValidateToken("not-a-token"));
        Assert.False(JwtMiddleware.ValidateToken(null));
    }

    [Fact]
    public async Task Hub_GreetsAValidTokenWithItsConnectionId_AndDropsAnInvalidOne()
    {
        await _service.EnsureRunning();

        await using var valid = await _service.ConnectHub();
        var greeting = valid.Next();
        Assert.Equal(("GetConnectionId", valid.Connection.ConnectionId), greeting);

        await using var invalid = await _service.ConnectHub("made-up");
        var closed = new TaskCompletionSource();
        // The handler is attached before reading the message, so a close that follows it right
        // away is still seen.
        invalid.Connection.Closed += _ => { closed.TrySetResult(); return Task.CompletedTask; };
        Assert.Equal(("ServerMessage", "Your Token Is Invalid!"), invalid.Next());
        // A bounded wait makes the test fail, not hang, if the server never drops the connection.
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    private static string Token(string secret, DateTime expires)
    {
        var handler = new JwtSecurityTokenHandler();
        // NotBefore is two hours before expiry, so even an already expired token keeps a sensible
        // window. For example, expires = now−5s gives nbf = now−2h5s.
        var token = handler.CreateToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(new[] { new Claim("id", "1") }),
            NotBefore = expires.AddHours(-2),
            Expires = expires,
            SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.ASCII.GetBytes(secret)), SecurityAlgorithms.HmacSha256Signature)
        });
        // Returns the compact serialized form, which can be sent as a bearer header or passed to
        // `ValidateToken`.
        return handler.WriteToken(token);
    }
}
