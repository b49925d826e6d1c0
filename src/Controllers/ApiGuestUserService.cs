namespace Jalvavik.Api.Auth.Identity.Controllers
{
    public partial class ApiGuestUserService : IApiGuestUserService
    {
    }
}
