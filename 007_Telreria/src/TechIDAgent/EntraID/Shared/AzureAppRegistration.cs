using Microsoft.Graph;
using Microsoft.Graph.Applications.Item.AddPassword;
using Microsoft.Graph.Models;

namespace TechIDAgent.EntraID.Shared
{
    /// <summary>The app registration through which the primary agent manages a linked tenant.</summary>
    public static class AzureAppRegistration
    {
        /// <summary>The built-in Entra ID role "Global Administrator" (its role template id).</summary>
        public const string GlobalAdministratorRoleId = "62e90394-69f5-4237-9190-012177145e10";

        /// <summary>
        /// Creates the application, its service principal and a client secret; returns
        /// "Application (client) ID", "Service principal ID", "Client secret" and "EndDateTime".
        /// </summary>
        public static async Task<Dictionary<string, string>> CreateAzureApplicationAsync(GraphServiceClient graphClient, string displayName)
        {
            var application = await graphClient.Applications.PostAsync(new Application { DisplayName = displayName });
            var servicePrincipal = await graphClient.ServicePrincipals.PostAsync(new ServicePrincipal { AppId = application!.AppId });
            var secret = await graphClient.Applications[application.Id].AddPassword.PostAsync(new AddPasswordPostRequestBody
            {
                PasswordCredential = new PasswordCredential { DisplayName = displayName, EndDateTime = DateTimeOffset.UtcNow.AddYears(2) },
            });
            return new Dictionary<string, string>
            {
                ["Application (client) ID"] = application.AppId ?? "",
                ["Service principal ID"] = servicePrincipal!.Id ?? "",
                ["Client secret"] = secret!.SecretText ?? "",
                ["EndDateTime"] = secret.EndDateTime?.ToString("o") ?? "",
            };
        }

        /// <summary>Gives the service principal the Global Administrator role over the whole directory.</summary>
        public static async Task AssignGlobalAdministratorRoleAsync(GraphServiceClient graphClient, string servicePrincipalId)
        {
            await graphClient.RoleManagement.Directory.RoleAssignments.PostAsync(new UnifiedRoleAssignment
            {
                PrincipalId = servicePrincipalId,
                RoleDefinitionId = GlobalAdministratorRoleId,
                DirectoryScopeId = "/",
            });
        }
    }
}
