/*
 * Plain holders for a project's name and a hosting's domain name.
 */
namespace Elvavex.ProjectsLib.Models
{
    public class Project
    {
        public string? Name { get; set; }
    }

    public class Hosting
    {
        public string? DomainName { get; set; }
    }
}
