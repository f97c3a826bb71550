using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace TechIDAgent.EntraID.Shared
{
    /// <summary>
    /// Finds legacy installs through Azure Resource Manager: the resource groups, in every
    /// subscription the token sees, whose name contains a filter, and the Function App in each.
    /// </summary>
    public class ResourceGroupSearch
    {
        public class Data
        {
            public string SubscriptionId { get; set; } = "";
            public string ResourceGroupName { get; set; } = "";
            public string FunctionAppName { get; set; } = "";
        }

        private readonly string armToken;
        private readonly string armBaseUrl;

        public List<Data> ResourceGroups { get; } = new List<Data>();

        public ResourceGroupSearch(string armToken, string armBaseUrl)
        {
            this.armToken = armToken;
            this.armBaseUrl = armBaseUrl.EndsWith("/") ? armBaseUrl : armBaseUrl + "/";
        }

        private async Task<JsonElement> GetValuesAsync(HttpClient http, string path)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, armBaseUrl + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", armToken);
            using (var response = await http.SendAsync(request))
            {
                response.EnsureSuccessStatusCode();
                return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("value").Clone();
            }
        }

        /// <summary>Fills ResourceGroups with the groups (name containing nameFilter, any case) that hold a Function App.</summary>
        public async Task FindResourceGroupsAsync(string nameFilter)
        {
            using (var http = new HttpClient())
            {
                foreach (var subscription in (await GetValuesAsync(http, "subscriptions?api-version=2022-12-01")).EnumerateArray())
                {
                    string subscriptionId = subscription.GetProperty("subscriptionId").GetString() ?? "";
                    foreach (var group in (await GetValuesAsync(http, $"subscriptions/{subscriptionId}/resourcegroups?api-version=2021-04-01")).EnumerateArray())
                    {
                        string groupName = group.GetProperty("name").GetString() ?? "";
                        if (!groupName.Contains(nameFilter, StringComparison.OrdinalIgnoreCase)) continue;
                        var sites = await GetValuesAsync(http, $"subscriptions/{subscriptionId}/resourceGroups/{groupName}/providers/Microsoft.Web/sites?api-version=2022-03-01");
                        foreach (var site in sites.EnumerateArray())
                        {
                            if (!(site.TryGetProperty("kind", out var kind) && (kind.GetString() ?? "").Contains("functionapp"))) continue;
                            ResourceGroups.Add(new Data { SubscriptionId = subscriptionId, ResourceGroupName = groupName, FunctionAppName = site.GetProperty("name").GetString() ?? "" });
                            break;
                        }
                    }
                }
            }
        }
    }
}
