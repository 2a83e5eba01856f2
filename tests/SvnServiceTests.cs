/*
 * Each test builds its own SvnFixture and drives SvnService or SvnDeployService against it.
 * Results are checked through files in the hosting folder and direct svn calls. The tests cover
 * checkout and update of a local copy, lookup of a hosting's deploy service by domain, and every
 * server command.
 */
using Elvavex.ProjectsLib.Models;
using Elvavex.ProjectsLib.Services;
using SharpSvn;
using Xunit;

namespace Elvavex.ProjectsLib.Tests
{
    public class SvnServiceTests
    {
        [Fact]
        public void SvnCheckout_ChecksOutTrunkThenUpdates()
        {
            using var svn = new SvnFixture();
            var localDir = Path.Combine(svn.Dir, "local");

            new SvnService().SvnCheckout(svn.RepositoryUrl, localDir);
            // The repository root is passed in, yet info must report trunk.
            Assert.Equal(svn.RepositoryUrl + "/trunk", SvnClient.Run("info", "--show-item", "url", localDir).Trim());

            svn.CommitElsewhere("two\n");
            // A second call on the same folder must update it to the new commit rather than fail.
            new SvnService().SvnCheckout(svn.RepositoryUrl, localDir);
            Assert.Equal("two\n", File.ReadAllText(Path.Combine(localDir, "a.txt")));
        }

        [Fact]
        public async Task SvnHostingUpdate_FindsTheDeployServiceOfTheProjectsDomain()
        {
            using var svn = new SvnFixture();
            var domain = svn.StartServer();

            var info = await (await new SvnService().GetSvnDeployServiceAsync(domain)).GetServiceInfoAsync();
            Assert.True(info.SvnWorkingCopy);
            Assert.Equal(svn.HostingDir, info.RootPath);

            var revision = svn.CommitElsewhere("two\n");
            // The domain is blank here and null below, so the server is expected to be found
            // through the project name, and the returned revision must be the new one.
            Assert.Equal(revision, await new SvnService().SvnHostingUpdate(new Project() { Name = domain }, new Hosting() { DomainName = " " }));
            Assert.Equal(revision, await new SvnService().SvnHostingUpdate(new Project() { Name = domain }, null!));

            var error = await Assert.ThrowsAsync<Exception>(() => new SvnService().GetSvnDeployServiceAsync("localhost:1"));
            Assert.Equal("Hosting localhost:1 is not under svn.", error.Message);
        }

        [Fact]
        public async Task StatusDiffRevertAddAndCommit()
        {
            using var svn = new SvnFixture();
            var service = new SvnDeployService("http://" + svn.StartServer());
            File.WriteAllText(svn.Hosted("a.txt"), "changed\n");
            File.WriteAllText(svn.Hosted("new.txt"), "new\n");

            var status = await service.GetStatusAsync();
            // Paths are expected relative to the hosting folder; Order removes any dependence on
            // svn's listing order.
            Assert.Equal(["a.txt Modified", "new.txt Unversioned"], status.Select(it => $"{it.RelativePath} {it.LocalNodeStatus}").Order());

            Assert.Contains("+changed", (await service.DiffChangesAsync("a.txt")).Data);
            await service.RevertAsync("a.txt");
            Assert.Equal("one\n", File.ReadAllText(svn.Hosted("a.txt")));

            await service.AddAsync("new.txt");
            await service.CommitAsync();
            Assert.Contains("new.txt", SvnClient.Run("list", svn.RepositoryUrl + "/trunk"));
            // svn exits nonzero for a missing file, the server returns that message in Error, and
            // the client must throw.
            await Assert.ThrowsAsync<Exception>(() => service.AddAsync("missing.txt"));
        }

        [Fact]
        public async Task UpdateResolveAndSwitch()
        {
            using var svn = new SvnFixture();
            var service = new SvnDeployService("http://" + svn.StartServer());
            File.WriteAllText(svn.Hosted("a.txt"), "mine\n");
            // Both sides change the only line of a.txt, so the update conflicts, and the server's
            // --accept postpone leaves the conflict for ResolveAsync.
            var revision = svn.CommitElsewhere("theirs\n");

            var update = await service.UpdateAsync();
            Assert.Equal(revision, update.Revision);
            var notify = Assert.Single(update.Data!.Notify!);
            Assert.Equal(("a.txt", SvnNotifyAction.Conflicted), (notify.RelativePath, notify.Action));
            Assert.Single(update.Data.Conflicts!);

            // true makes the server resolve with mine-full, keeping the local edit.
            await service.ResolveAsync(true);
            Assert.Equal("mine\n", File.ReadAllText(svn.Hosted("a.txt")));

            SvnClient.Run("copy", "-m", "branch", svn.RepositoryUrl + "/trunk", svn.RepositoryUrl + "/branches/b");
            // The branch starts as a copy of trunk and then gains docs, so switching to it must
            // add docs.
            SvnClient.Run("mkdir", "-m", "docs", svn.RepositoryUrl + "/branches/b/docs");
            var switched = await service.SwitchAsync(svn.RepositoryUrl + "/branches/b");
            Assert.Contains(switched.Data!.Notify!, it => it.RelativePath == "docs" && it.Action == SvnNotifyAction.Added);
        }

        [Fact]
        public async Task CheckoutAndCleanUpAnEmptyFolder()
        {
            using var svn = new SvnFixture();
            var domain = svn.StartServer(workingCopy: false);
            // svn info fails in the empty folder, so no working copy is reported, and the message
            // must name the hosting's domain.
            var error = await Assert.ThrowsAsync<Exception>(() => new SvnService().SvnHostingUpdate(new Project(), new Hosting() { DomainName = domain }));
            Assert.Equal($"Hosting {domain} is not under svn.", error.Message);

            var service = new SvnDeployService("http://" + domain);
            await service.CheckoutAsync();
            Assert.True(File.Exists(svn.Hosted("a.txt")));
            // Once checkout has run, svn info succeeds there, so the cleanup result reports a
            // working copy.
            Assert.True((await service.CleanUpAsync()).SvnWorkingCopy);
        }
    }
}
