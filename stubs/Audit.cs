// Stand-in for the package Jalvavik.Api.Audit (namespaces Jalvavik.Api.Audit.Abstract and
// Jalvavik.Api.Audit): audit events, written to the log through the monitoring stand-in.

namespace Jalvavik.Api.Audit.Abstract
{
    public interface IAuditService
    {
        void Publish(AuditEvent auditEvent);
    }
}

namespace Jalvavik.Api.Audit
{
    using Jalvavik.Api.Audit.Abstract;
    using Jalvavik.Monitoring;

    public enum AuditEventCategory
    {
        Access
    }

    public enum AuditDecision
    {
        Allowed,
        Denied
    }

    public sealed class AuditEvent
    {
        public required string SourceService { get; init; }
        public required AuditEventCategory Category { get; init; }
        public required string Action { get; init; }
        public string? ProjectId { get; init; }
        public string? WorkspaceId { get; init; }
        public string? AccountId { get; init; }
        public string? AccountType { get; init; }
        public string? Permission { get; init; }
        public AuditDecision? Decision { get; init; }
        public string? Reason { get; init; }
        public IDictionary<string, string> Tags { get; init; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Writes each event as one information entry of <see cref="MonitoringService.Instance"/>.
    /// </summary>
    public sealed class AuditService : IAuditService
    {
        public static IAuditService Instance { get; } = new AuditService();

        public void Publish(AuditEvent auditEvent) =>
            MonitoringService.Instance.LogInformation(
                "Audit {AuditSource} {AuditCategory} {AuditAction}: decision {AuditDecision}, reason {AuditReason}, " +
                "project {AuditProjectId}, workspace {AuditWorkspaceId}, account {AuditAccountId} ({AuditAccountType}), " +
                "permission {AuditPermission}, tags {AuditTags}",
                auditEvent.SourceService, auditEvent.Category, auditEvent.Action, auditEvent.Decision, auditEvent.Reason,
                auditEvent.ProjectId, auditEvent.WorkspaceId, auditEvent.AccountId, auditEvent.AccountType,
                auditEvent.Permission, string.Join(", ", auditEvent.Tags.Select(t => $"{t.Key}={t.Value}")));
    }
}
