/*
 * Groups a list of DownloadParam items with four yes/no options and a version string for one
 * download request; it holds no logic.
 */
using System.Collections.Generic;

namespace EPDMCompanionMVC.Models
{
    public class DownloadWithRefsParams
    {
        public List<DownloadParam> files { get; set; }

        public bool incSimulation { get; set; }

        public bool incDrawing { get; set; }

        public bool prvRelPaths { get; set; }

        public bool incSubfolders { get; set; }

        public string versionToDownload { get; set; }
    }
}
