/*
 * Plain JSON models for the answers of SvnDeployService, with SharpSvn enums typing the node kind,
 * local status and notify action fields.
 */
using SharpSvn;

namespace Elvavex.ProjectsLib.Services
{
    public class SvnResult<T>
    {
        public bool SvnWorkingCopy { get; set; }
        public string? SvnUrl { get; set; }
        public string? Version { get; set; }

        public string? RootPath { get; set; }

        public DateTime Date { get; set; }
        public long Revision { get; set; }

        public string? Error { get; set; }

        public T? Data { get; set; }

        public SvnResult() 
        {
            // -1 stays when the JSON carries no Revision, because deserialization only overwrites
            // the members present in the body.
            Revision = -1;
            SvnWorkingCopy = false;
        }
            
        public string? Message { get; set; }


        /// <summary>
        /// Returns fullPath unchanged when RootPath or fullPath is empty; for example, RootPath
        /// "/srv/site" and "/srv/site/web/a.cs" give "web/a.cs".
        /// </summary>
        public string GetRelativePath(string fullPath)
            => !string.IsNullOrEmpty(RootPath) && !string.IsNullOrEmpty(fullPath)
                ? Path.GetRelativePath(RootPath, fullPath)
                : fullPath;
    }

    public class SvnUpdateData
    {
        public List<object>? Conflicts { get; set; }

        public List<SvnNotifyItem>? Notify { get; set; }
    }


    public class SvnStatusItem
    {
        /// <summary>
        /// The service overwrites this from FullPath after deserialization.
        /// </summary>
        public string? RelativePath { get; set; }
        public string? FullPath { get; set; }

        public SvnNodeKind NodeKind { get; set; }

        public SvnStatus LocalNodeStatus { get; set; }

        public bool Versioned { get; set; }
        public bool Modified { get; set; }
        public bool Conflicted { get; set; }

    }

    public class SvnNotifyItem
    {
        public string? RelativePath { get; set; }
        public string? FullPath { get; set; }

        public SvnNotifyAction Action { get; set; }

        public long Revision { get; set; }
    }
}
