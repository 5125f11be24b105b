/*
 * Offers a login endpoint that passes the request to IUserService and returns its response, and a
 * user list behind the Authorize attribute.
 */
using Microsoft.AspNetCore.Mvc;
using O365Service.Helpers;
using O365Service.Objects;
using O365Service.Services;

namespace O365Service.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class UsersController : ControllerBase
    {
        private readonly IUserService _userService;

        public UsersController(IUserService userService)
        {
            _userService = userService;
        }

        [HttpPost("authenticate")]
        public IActionResult Authenticate(AuthenticateRequest model)
        {
            var response = _userService.Authenticate(model);

            // A null response is the only failure the service reports, so a wrong username and a
            // wrong password give the same 400 message.
            if (response == null)
                return BadRequest(new { message = "Username or password is incorrect" });

            return Ok(response);
        }

        [Authorize]
        [HttpGet]
        public IActionResult GetAll()
        {
            return Ok(_userService.GetAll());
        }
    }
}
