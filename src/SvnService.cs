/*
 * Works with Subversion in two ways: directly through a SharpSvn client to check out or update a
 * local folder, and remotely through SvnDeployService for a hosting site. GetSvnDeployServiceAsync
 * picks the scheme by probing the info call. SvnHostingUpdate then uses that service to check that
 * the site is a working copy before asking it to update and returning the new revision.
 */
using Elvavex.Helpers;
using Elvavex.ProjectsLib.Models;
using SharpSvn;
using System.Collections.ObjectModel;

namespace Elvavex.ProjectsLib.Services
{
    public class SvnService
    {

        public void SvnCheckout(string svnUrl, string localDir, string? trunkOrBranch = null)
        {
            using (var svn = new SvnClient())
            {
                var svnUri = new Uri(svnUrl);

                if (string.IsNullOrEmpty(trunkOrBranch))
                {
                    // Without an explicit branch the repository root is listed, and "trunk" is
                    // chosen when an entry of that name exists.
                    if (svn.GetList(svnUri, out Collection<SvnListEventArgs> svnList))
                        if (svnList.Any(it => it.Name == "trunk"))
                            trunkOrBranch = "trunk";
                }

                if (!Directory.Exists(localDir))
                {
                    Directory.CreateDirectory(localDir);

                    if (!string.IsNullOrEmpty(trunkOrBranch)
                         && !svnUrl.ToLower().Contains(trunkOrBranch.ToLower()))
                        svnUri = new Uri(Path.Combine(svnUrl, trunkOrBranch));

                    svn.CheckOut(svnUri, localDir);
                }
                else
                {
                    // An existing folder is updated in place, and the URL and branch are not used
                    // on this path.
                    svn.Update(localDir);
                }
            }
        }

        public async Task<SvnDeployService> GetSvnDeployServiceAsync(string domainName, CancellationToken cancellationToken = default)
        {
            //Provo a raggiungersi HTTPS e poi eventualmente controllo anche HTTP
            foreach (var scheme in new string[] { "https://", "http://" })
                try
                {
                    // HTTPS is tried first, and a failure moves on to HTTP unless cancellation was
                    // requested, in which case the exception propagates.
                    var service = new SvnDeployService(scheme + domainName);

                    await service.GetServiceInfoAsync(cancellationToken);

                    return service;
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                }

            throw new Exception("Hosting {0} is not under svn.".FormatWith(domainName));
        }

        public async Task<long> SvnHostingUpdate(Project project, Hosting hosting)
        {
            var domainName = (hosting?.DomainName).IsNullOrEmpty(project.Name, true);

            var svnService = await GetSvnDeployServiceAsync(domainName);

            var svnInfo = await svnService.GetServiceInfoAsync();

            if (!svnInfo.SvnWorkingCopy)
                throw new Exception("Hosting {0} is not under svn.".FormatWith(domainName));

            var result = await svnService.UpdateAsync();

            return result.Revision;
        }
    }
}
