/*
 * Upper-case action codes for super-admin operations, grouped by area: authentication, tenants,
 * users, system settings, analytics, data export and deletion, cross-tenant access, management
 * views and query filter bypass. Each value is spelled exactly like its constant's name, so the
 * identifier and the stored string read the same. A new action should keep that pattern.
 */
namespace DraviLin.Shared.Models
{
    public static class SuperAdminActions
    {
        // Auth
        public const string LOGIN = "LOGIN";
        public const string LOGOUT = "LOGOUT";

        // Tenant
        public const string VIEW_TENANT = "VIEW_TENANT";
        public const string EDIT_TENANT = "EDIT_TENANT";
        public const string SUSPEND_TENANT = "SUSPEND_TENANT";
        public const string ACTIVATE_TENANT = "ACTIVATE_TENANT";
        /// <summary>
        /// IMPERSONATE_TENANT is a separate code from the CROSS_TENANT_ read, write and delete
        /// codes further down.
        /// </summary>
        public const string IMPERSONATE_TENANT = "IMPERSONATE_TENANT";

        // User
        public const string VIEW_USER = "VIEW_USER";
        public const string EDIT_USER = "EDIT_USER";
        public const string DELETE_USER = "DELETE_USER";
        public const string RESET_PASSWORD = "RESET_PASSWORD";

        // System
        public const string UPDATE_SYSTEM_SETTINGS = "UPDATE_SYSTEM_SETTINGS";
        public const string TOGGLE_FEATURE_FLAG = "TOGGLE_FEATURE_FLAG";

        // Analytics
        public const string VIEW_ANALYTICS = "VIEW_ANALYTICS";

        // Safety
        public const string EXPORT_DATA = "EXPORT_DATA";
        public const string DELETE_DATA = "DELETE_DATA";

        // Cross-tenant
        public const string CROSS_TENANT_READ = "CROSS_TENANT_READ";
        public const string CROSS_TENANT_WRITE = "CROSS_TENANT_WRITE";
        public const string CROSS_TENANT_DELETE = "CROSS_TENANT_DELETE";

        // User management
        public const string VIEW_ALL_USERS = "VIEW_ALL_USERS";
        public const string TOGGLE_USER_STATUS = "TOGGLE_USER_STATUS";

        // Management
        public const string VIEW_ALL_TENANTS = "VIEW_ALL_TENANTS";
        /// <summary>
        /// DELETE_TENANT and UPDATE_TENANT_STATUS sit under Management rather than beside
        /// SUSPEND_TENANT and ACTIVATE_TENANT, though all of them act on tenants.
        /// </summary>
        public const string DELETE_TENANT = "DELETE_TENANT";
        public const string UPDATE_TENANT_STATUS = "UPDATE_TENANT_STATUS";
        public const string VIEW_CLOUD_USAGE = "VIEW_CLOUD_USAGE";
        public const string VIEW_AUDIT_LOGS = "VIEW_AUDIT_LOGS";

        // Cloud safety
        public const string QUERY_FILTER_BYPASS = "QUERY_FILTER_BYPASS";
    }
}
