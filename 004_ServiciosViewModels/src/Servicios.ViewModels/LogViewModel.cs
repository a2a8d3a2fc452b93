/*
 * Three-level tree for listing logs: an app holds named folders, and each folder holds logs with a
 * name and a URL. The constructors create the empty lists, so adding items needs no null check.
 */
using System.Collections.Generic;

namespace Servicios.ViewModels
{
    public class LogAppViewModel
    {
        public LogAppViewModel()
        {
            Folders = new List<LogFolderViewModel>();
        }

        public string Name { get; set; }

        public IList<LogFolderViewModel> Folders { get; set; }
    }

    public class LogFolderViewModel
    {
        public LogFolderViewModel()
        {
            Logs = new List<LogViewModel>();
        }

        public string Name { get; set; }

        public IList<LogViewModel> Logs { get; set; }
    }

    public class LogViewModel
    {
        public string Name { get; set; }

        public string Url { get; set; }
    }
}
