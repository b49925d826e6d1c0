/*
 * Builds authentication audit events and hands them to an optional audit service without letting
 * failures escape. Resolve picks a service from the registered ones, and TryPublish fills each
 * identity field from the explicit argument first, then the account response, then the context
 * metadata, before publishing.
 */
using Jalvavik.Api.Audit;
using Jalvavik.Api.Audit.Abstract;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Core.Extensions;

namespace Jalvavik.Api.Auth.Identity.Audit
{
    internal static class AuthAuditPublisher
    {
        private const string SourceService = "Jalvavik.Api.Auth.Identity";

        /// <summary>
        /// Takes the first registered service; an empty sequence yields null, which TryPublish
        /// accepts as a silent no-op.
        /// </summary>
        public static IAuditService? Resolve(IEnumerable<IAuditService> auditServices)
        {
            return auditServices.FirstOrDefault();
        }

        public static void TryPublish(
            this IAuditService? auditService,
            string action,
            AuditEventCategory category,
            ApiCompleteAccountResponse? account = null,
            IAuthContextMetaData? metaData = null,
            string? projectId = null,
            string? project = null,
            string? workspaceId = null,
            string? workspaceName = null,
            string? accountId = null,
            string? accountType = null,
            string? permission = null,
            AuditDecision? decision = null,
            string? reason = null,
            IDictionary<string, string>? tags = null)
        {
            if (auditService is null)
            {
                return;
            }

            try
            {
                // Copies the caller's tags, or starts empty when null, so the added keys never
                // change the caller's dictionary.
                var enrichedTags = new Dictionary<string, string>(tags ?? new Dictionary<string, string>());
                // For example, project null, account null and metaData.Project "alpha" gives a
                // "project" tag of "alpha".
                AddTag(enrichedTags, "project", project ?? account?.Project ?? metaData?.Project);
                AddTag(enrichedTags, "workspace_name", workspaceName);

                auditService.Publish(new AuditEvent
                {
                    SourceService = SourceService,
                    Category = category,
                    Action = action,
                    ProjectId = projectId ?? account?.ProjectId ?? metaData?.ProjectId,
                    WorkspaceId = workspaceId,
                    AccountId = accountId ?? account?.AccountId ?? metaData?.AccountId,
                    AccountType = accountType ?? account?.AccountType ?? metaData?.AccountType,
                    Permission = permission,
                    Decision = decision,
                    Reason = reason,
                    Tags = enrichedTags
                });
            }
            // Best effort: failures in audit delivery must never affect authentication or identity results.
            catch
            {
            }
        }

        /// <summary>
        /// Values failing IsValidStr are skipped; a passing value overwrites any caller tag with
        /// the same key.
        /// </summary>
        private static void AddTag(IDictionary<string, string> tags, string key, string? value)
        {
            if (value.IsValidStr())
            {
                tags[key] = value;
            }
        }
    }
}
