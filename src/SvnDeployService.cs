/*
 * Wraps a remote HTTP endpoint at rootUrl + "/Service.svn" that runs Subversion commands, one GET
 * query per command, and returns each answer as a typed SvnResult. Every call goes through
 * recieveResultAsync, which logs in lazily when the command needs it, sends the query, and throws
 * on a non-200 status or a non-empty Error field. Login reads the service info first, so the info
 * call must work without a token. The auth token is kept in an instance field and reused by later
 * calls, while the HttpClient is one static instance shared by all services.
 */
using Elvavex.Helpers;
using Newtonsoft.Json;
using System.Net;
using System.Web;

namespace Elvavex.ProjectsLib.Services
{
    public class SvnDeployService
    {
        private string rootUrl;
        private JsonSerializerSettings jsonSettings;
        private static readonly HttpClient httpClient = new HttpClient();
        private const string authHeaderToken = "x-auth-token";
        private string authToken = null;

        public SvnDeployService(string rootUrl)
        {
            this.rootUrl = rootUrl.TrimEnd('/') + "/Service.svn";
            jsonSettings = new JsonSerializerSettings() { MissingMemberHandling = MissingMemberHandling.Ignore };
        }

        private async Task loginAsync(CancellationToken cancellationToken)
        {
            var info = await GetServiceInfoAsync(cancellationToken);

            // The login hash is built from the Ticks of the date returned by the info call and
            // passed through SecurityHelper.Encrypt, so it changes with that date.
            var key = SecurityHelper.Encrypt($"CLIENT_SvnDeployService_{info.Date.Ticks}", o => o.UseGlobalLibKeys());

            // The login request itself is sent with login false; otherwise recieveResultAsync
            // would call loginAsync again before any token exists.
            var auth = await recieveResultAsync<string>("login&loginHash=" + HttpUtility.UrlEncode(key), false, cancellationToken);

            authToken = auth.Data;
        }

        private async Task<SvnResult<T?>> recieveResultAsync<T>(string query, bool login, CancellationToken cancellationToken)
        {
            // A token is fetched only once per instance, and every later authenticated call reuses
            // it.
            if (login && string.IsNullOrEmpty(authToken))
                await loginAsync(cancellationToken);

            var url = rootUrl + "/?" + query;

            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                if (login)
                    request.Headers.Add(authHeaderToken, authToken);

                using (var response = await httpClient.SendAsync(request, cancellationToken))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new Exception($"SvnDeployService: Error {response.StatusCode} for url {url}");

                    var data = await response.Content.ReadAsStringAsync(cancellationToken);

                    // jsonSettings ignores members the model lacks, and an error reported in the
                    // body throws even when the status is 200.
                    var result = JsonConvert.DeserializeObject<SvnResult<T?>>(data, jsonSettings);

                    if (!string.IsNullOrEmpty(result.Error))
                        throw new Exception(result.Error);

                    return result;
                }
            }
        }

        private SvnResult<SvnUpdateData?> setRelativePaths(SvnResult<SvnUpdateData?> result)
        {
            // Rewrites each notify item in place, relative to the RootPath of this same result.
            result.Data?.Notify?.ForEach(it => it.RelativePath = result.GetRelativePath(it.FullPath));
            return result;
        }

        public Task<SvnResult<object?>> GetServiceInfoAsync(CancellationToken cancellationToken = default)
             => recieveResultAsync<object?>("info", false, cancellationToken);

        public async Task<List<SvnStatusItem>> GetStatusAsync(CancellationToken cancellationToken = default)
        {
            var info = await GetServiceInfoAsync(cancellationToken);

            // Relative paths come from the RootPath of the separate info call, because the status
            // answer's own RootPath is not used.
            var result = await recieveResultAsync<List<SvnStatusItem>?>("status", true, cancellationToken);

            var items = result.Data ?? new List<SvnStatusItem>();

            items.ForEach(it => it.RelativePath = info.GetRelativePath(it.FullPath));

            return items;
        }

        public async Task<SvnResult<SvnUpdateData?>> UpdateAsync(CancellationToken cancellationToken = default)
            => setRelativePaths(await recieveResultAsync<SvnUpdateData?>("update", true, cancellationToken));


        public Task<SvnResult<object?>> CheckoutAsync(CancellationToken cancellationToken = default)
            => recieveResultAsync<object?>("checkout", true, cancellationToken);

        public Task<SvnResult<object?>> CommitAsync(CancellationToken cancellationToken = default)
            => recieveResultAsync<object?>("commit", true, cancellationToken);

        public Task<SvnResult<object?>> CleanUpAsync(CancellationToken cancellationToken = default)
            => recieveResultAsync<object?>("cleanup", true, cancellationToken);

        public Task<SvnResult<object?>> ResolveAsync(bool usingMine = true, CancellationToken cancellationToken = default)
            => recieveResultAsync<object?>("resolve&using-mine=" + usingMine.ToString().ToLower(), true, cancellationToken);

        public Task<SvnResult<string?>> DiffChangesAsync(string relativePath, CancellationToken cancellationToken = default)
            => recieveResultAsync<string?>("diff&path=" + HttpUtility.UrlEncode(relativePath), true, cancellationToken);

        public async Task<SvnResult<SvnUpdateData?>> SwitchAsync(string url, CancellationToken cancellationToken = default)
            => setRelativePaths(await recieveResultAsync<SvnUpdateData?>("switch&url=" + HttpUtility.UrlEncode(url), true, cancellationToken));

        public Task<SvnResult<object?>> RevertAsync(string relativePath, CancellationToken cancellationToken = default)
            => recieveResultAsync<object?>("revert&path=" + HttpUtility.UrlEncode(relativePath), true, cancellationToken);


        public Task<SvnResult<object?>> AddAsync(string relativePath, bool recursive = false, CancellationToken cancellationToken = default)
            => recieveResultAsync<object?>($"add&path={HttpUtility.UrlEncode(relativePath)}&recursive={recursive}", true, cancellationToken);

    }
}
