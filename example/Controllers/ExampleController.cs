/*
 * Exposes two endpoints that echo what request filtering admitted: POST me returns the caller's
 * user and request body from HttpContext.Items, and GET unit only confirms access.
 */
using Microsoft.AspNetCore.Mvc;
using MiriMex.Authenticator.TokenValidation.Configurations.CustomAttributes;
using PELVAVIOAuthenticatorDB.Models.User;

namespace MiriMex.Authenticator.TokenValidation.Example.Controllers
{
    [ApiController]
    public class ExampleController : ControllerBase
    {
        /// <summary>
        /// The user and request body that TokenValidationMiddleware put into HttpContext.Items.
        /// </summary>
        [HttpPost("me")]
        [AuthorizePELVAVIO]
        public IActionResult Me()
        {
            // A missing Items entry casts to null, and user.Id then throws.
            var user = (UserDTO)HttpContext.Items["User"];
            return Ok(new { id = user.Id, unitId = user.UnitId, body = HttpContext.Items["RequestBody"] });
        }

        [HttpGet("unit")]
        [AuthorizePELVAVIOKey]
        public IActionResult Unit()
        {
            return Ok(new { message = "Authorized" });
        }
    }
}
