// The library's caller, in short: example <svn url> <local folder> <hosting's domain>
using Elvavex.ProjectsLib.Models;
using Elvavex.ProjectsLib.Services;

var svnService = new SvnService();
svnService.SvnCheckout(args[0], args[1]);

var deployService = await svnService.GetSvnDeployServiceAsync(args[2]);
foreach (var item in await deployService.GetStatusAsync())
    Console.WriteLine($"{item.LocalNodeStatus} {item.RelativePath}");

var revision = await svnService.SvnHostingUpdate(new Project() { Name = args[2] }, new Hosting() { DomainName = args[2] });
Console.WriteLine($"Hosting {args[2]} updated to revision {revision}");
