/*
 * Each fixture gets its own temp folder holding a svnadmin repository and a second trunk checkout,
 * from which a.txt is rewritten and committed. StartServer runs SvnDeployServer.dll from the test
 * output on the hosting folder, and Dispose kills that process before deleting the whole temp
 * folder.
 */
using SharpSvn;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Elvavex.ProjectsLib.Tests
{
    // A throwaway repository (trunk holding a.txt, branches, tags), commits to it from elsewhere, and the stand-in server.
    public class SvnFixture : IDisposable
    {
        public string Dir { get; } = Directory.CreateTempSubdirectory().FullName;
        public string RepositoryUrl { get; }
        public string HostingDir => Path.Combine(Dir, "hosting");
        public string Hosted(string file) => Path.Combine(HostingDir, file);
        private string elsewhere => Path.Combine(Dir, "elsewhere");
        private Process? server;

        public SvnFixture()
        {
            Process.Start("svnadmin", ["create", Path.Combine(Dir, "repo")])!.WaitForExit();
            // A file URL built from the path, which svn accepts as a repository location.
            RepositoryUrl = new Uri(Path.Combine(Dir, "repo")).AbsoluteUri;
            SvnClient.Run("mkdir", "-m", "init", RepositoryUrl + "/trunk", RepositoryUrl + "/branches", RepositoryUrl + "/tags");
            SvnClient.Run("checkout", RepositoryUrl + "/trunk", elsewhere);
            // Creating the repository leaves revision 0 and mkdir makes revision 1, so this first
            // a.txt commit is revision 2.
            CommitElsewhere("one\n");
        }

        public long CommitElsewhere(string text)
        {
            File.WriteAllText(Path.Combine(elsewhere, "a.txt"), text);
            // With --force, already versioned files are passed over, so later calls just commit
            // the new text.
            SvnClient.Run("add", "--force", elsewhere);
            SvnClient.Run("commit", "-m", "elsewhere", elsewhere);
            // Querying the repository URL rather than the checkout returns the newest revision,
            // the one just committed.
            return long.Parse(SvnClient.Run("info", "--show-item", "revision", RepositoryUrl));
        }

        // On a working copy of trunk, or an empty folder, at a free port; returns its domain.
        public string StartServer(bool workingCopy = true)
        {
            if (workingCopy)
                SvnClient.Run("checkout", RepositoryUrl + "/trunk", HostingDir);
            else
                Directory.CreateDirectory(HostingDir);

            // Port 0 lets the OS pick a free port; stopping at once frees it for the server to
            // bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();

            var dll = Path.Combine(AppContext.BaseDirectory, "SvnDeployServer.dll");
            server = Process.Start(new ProcessStartInfo("dotnet", [dll, port, HostingDir, RepositoryUrl + "/trunk"]) { RedirectStandardOutput = true })!;
            // Waits for the server's Listening line, printed after its listener starts, so later
            // requests find it running.
            server.StandardOutput.ReadLine();
            return "localhost:" + port;
        }

        public void Dispose()
        {
            // server stays null when StartServer was never called.
            server?.Kill();
            Directory.Delete(Dir, true);
        }
    }
}
