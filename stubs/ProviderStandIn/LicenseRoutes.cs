// Stand-in for the licence gateway: it refuses every activation, validation and deactivation, so
// the program's licence check stays in force.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ProviderStandIn;

public static class LicenseRoutes
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/api/{action}", (string action) => Results.Json(
                new { active = false, reason = "refused", message = "This licence key is not valid." }, statusCode: StatusCodes.Status403Forbidden))
            .RequireHost("license-gateway.example");
    }
}
