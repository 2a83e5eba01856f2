// Stand-in for the SharpSvn package, a Windows-only native binding: each call is handed on to the svn command.
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace SharpSvn
{
    // Named as svn reports them: status items, node kinds and the action letters of update and switch (A D U C G E R).
    public enum SvnStatus { None, Normal, Added, Conflicted, Deleted, External, Ignored, Incomplete, Merged, Missing, Modified, Obstructed, Replaced, Unversioned }

    public enum SvnNodeKind { None, File, Directory }

    public enum SvnNotifyAction { Added, Deleted, Updated, Conflicted, Merged, Existed, Replaced }

    public class SvnListEventArgs
    {
        public string Name { get; set; } = "";
    }

    public class SvnClient : IDisposable
    {
        public static string Run(params string[] args)
        {
            var startInfo = new ProcessStartInfo("svn", ["--non-interactive", .. args]) { RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.Environment["LC_ALL"] = "C";

            using (var process = Process.Start(startInfo)!)
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                if (process.ExitCode != 0)
                    throw new Exception(error.Result.Trim());

                return output;
            }
        }

        public bool GetList(Uri target, out Collection<SvnListEventArgs> list)
        {
            list = new Collection<SvnListEventArgs>(Run("list", target.AbsoluteUri)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(it => new SvnListEventArgs() { Name = it.TrimEnd('/') }).ToList());
            return true;
        }

        public void CheckOut(Uri url, string path) => Run("checkout", url.AbsoluteUri, path);

        public void Update(string path) => Run("update", path);

        public void Dispose()
        {
        }
    }
}
