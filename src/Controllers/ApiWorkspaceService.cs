namespace Jalvavik.Api.Auth.Identity.Controllers
{
    public partial class ApiWorkspaceService : IApiWorkspaceService
    {
    }
}
