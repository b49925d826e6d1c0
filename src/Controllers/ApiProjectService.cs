namespace Jalvavik.Api.Auth.Identity.Controllers
{
    public partial class ApiProjectService : IApiProjectService
    {
    }
}
