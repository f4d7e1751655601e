using CommonClasses.APIClasses;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

namespace CommonClasses
{
    public enum CadSystem
    {
        SolidEdge
    }

    public class Application
    {
        /// <summary>
        /// True when the server has a newer add-in for the CAD system than the assembly; unless
        /// silent, the user is told.
        /// </summary>
        public static bool CheckVersion(Assembly assembly, CadSystem cadSystem, Server server, bool silent)
        {
            string latest = server.GetLatestVersion(cadSystem);
            if (latest == null || new Version(latest) <= assembly.GetName().Version)
                return false;

            if (!silent)
                MessageBox.Show("A newer jalvotia add-in (" + latest + ") is available. Please install it before uploading.", "jalvotia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        /// <summary>
        /// Signs in if needed and fills projectList with the user's projects. Returns the options'
        /// project when it is one of them, else the toolbox; null when the server can't be reached
        /// or refuses the sign-in.
        /// </summary>
        public static object GetProjectOrToolbox(JalvotiaOptions options, Server server, cRootPartOrAssembly root, List<cProject> projectList)
        {
            if (server.session == null && !server.SignIn(options.General.userName, options.General.password))
                return null;

            List<cProject> projects = server.GetProjects();
            if (projects == null)
                return null;

            projectList.AddRange(projects);
            cProject project = projectList.Find(p => options.Project != null && p.id == options.Project.id);
            if (project != null)
                return project;
            return "Toolbox";
        }
    }

    /// <summary>
    /// Opens the server's pages in the browser.
    /// </summary>
    public class WebClient
    {
        public static void GotoEditor(string serverType, string projectId)
        {
            Open(serverType + "/editor/" + projectId);
        }

        public static void GotoDashboard(string serverType)
        {
            Open(serverType + "/dashboard");
        }

        private static void Open(string url)
        {
            // Mono's shell execute can't open a URL, so on Linux the desktop's opener is named.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                Process.Start("xdg-open", url);
            else
                Process.Start(url);
        }
    }
}

namespace CommonClasses.APIClasses
{
    public class cProject
    {
        public string id;
        public string name;
    }
}
