using System;
using System.Net.Http;
using System.IO;
using System.Text;
using System.Xml;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;

namespace DallaNo
{
    /// <summary>
    /// Nano Deployment Tool version 1.0.0.0
    /// This program downloads the binaries of this project from 
    /// the public GitHub repository and writes it to a user-specified path.
    /// It directly follows the specifications in the package.xml 
    /// file, under the folder with the name of the application 
    /// that hosts all updates.
    /// </summary>
    public static class Program
    {
        // User
        private const string User = "example-user";
        //Repository
        private const string Repository = "syvenia-releases";
        //Branch
        private const string Branch = "master";
        //App Name
        private const string App = "FireRecord";

        private const Environment.SpecialFolder RootFolder = 
            Environment.SpecialFolder.ApplicationData;
        private const string DeploymentSubdir =
            @"SyveNianologies\MSOffice\FireRecord\Updater\";
        private static readonly string URL =
            Environment.GetEnvironmentVariable("DEPLOYMENT_URL") ?? "https://raw.githubusercontent.com/";
        private const string VERSION = "latest-ver";
        private const string PACKAGE = "current";
        private const string DEFINITION = "package.xml";
        private static HttpClient Client = new HttpClient();

        public static string BuildPackageUrl(string file = "")
        {
            if(file.StartsWith("/"))
            {
                throw new ArgumentException(
                    "File argument must be a relative path.");
            }
            var b = new StringBuilder(URL);
            b.Append(User); 
            b.Append('/'); 
            b.Append(Repository); 
            b.Append('/');
            b.Append(Branch); 
            b.Append('/'); 
            b.Append(App); 
            b.Append('/'); 
            b.Append(PACKAGE); 
            b.Append('/');
            b.Append(file.Replace('\\', '/'));
            return b.ToString();
        }
        public static async Task Install(string tempdir, bool forceclean = false)
        {
            try
            {
                tempdir = Path.GetFullPath(tempdir);
                // Create the folders of the file if they don't exist.
                if (Directory.Exists(tempdir))
                {
                    // Clean up existing target out.
                    // This is if there are files left that are not to be 
                    // accounted for in the current update.

                    if (forceclean)
                    {
                        foreach (var d in Directory.EnumerateDirectories(tempdir))
                        {
                            Directory.Delete(d, true);
                        }
                        foreach (var f in Directory.EnumerateFiles(tempdir))
                        {
                            File.Delete(f);
                        }
                    }
                }
                else
                {
                    Directory.CreateDirectory(tempdir);
                }
                var finalurl = BuildPackageUrl(DEFINITION);
                var definition = new XmlDocument();
                definition.XmlResolver = null;
                using (var response = await Client.GetAsync(finalurl))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException(
                            "Could not establish the connection.");
                    }
                        
                    using (var content = await response.Content.ReadAsStreamAsync())
                    {
                        definition.Load(content);
                    }
                }
                var package = definition.FirstChild;
                if (package is XmlDeclaration)
                {
                    package = package.NextSibling;
                }
                if (package == null || package.Name != "package")
                {
                    throw new FormatException(
                        "Package definition is not formatted properly.");
                }
                var files = new LinkedList<string>();
                string run = string.Empty;

                for (var node = package.FirstChild; node != null; node = node.NextSibling)
                {
                    switch (node.Name)
                    {
                        case ("content"):
                            foreach (XmlNode file in node.ChildNodes)
                            {
                                switch (file.Name)
                                {
                                    case ("file"):
                                        var path = file.Attributes["path"];
                                        if (path != null)
                                        {
                                            files.AddLast(path.Value);
                                        }
                                        break;
                                }
                            }
                            break;
                        case ("update"):
                            foreach (XmlNode update in node.ChildNodes)
                            {
                                switch (update.Name)
                                {
                                    case ("run"):
                                        if(!string.IsNullOrWhiteSpace(run))
                                        {
                                            throw new FormatException(
                                                "Run tag found multiple times.");
                                        }
                                        var path = update.Attributes["path"];
                                        if (path != null)
                                        {
                                            run = path.Value.Replace(
                                                '/',
                                                Path.DirectorySeparatorChar);
                                        }
                                        break;
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
                string runpath = null;
                var totalfiles = 0;
                foreach (var file in files)
                {
                    var pfile = file.Replace('/', Path.DirectorySeparatorChar);
                    var localfile = Path.GetFullPath(Path.Combine(tempdir, pfile));
                    if (!IsInsideFolder(tempdir, localfile))
                    {
                        throw new FormatException(
                            $"File path '{file}' lies outside the installation folder.");
                    }

                    var lastslash = localfile.LastIndexOf(Path.DirectorySeparatorChar);
                    var directory = localfile.Remove(lastslash + 1);

                    // Create target folders if they don't exist.
                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                    finalurl = BuildPackageUrl(file);
                    using (var response = await Client.GetAsync(finalurl))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new HttpRequestException(
                                "Could not establish the connection.");
                        }
                        using (var content = await response.Content.ReadAsStreamAsync())
                        using (var fs = File.Create(localfile))
                        {
                            await content.CopyToAsync(fs);
                        }
                    }
                    // Resolve executable path.
                    if (pfile == run)
                    {
                        runpath = localfile;
                    }
                    // Count number of files.
                    totalfiles += 1;
                }
                bool RunUpdate = ! string.IsNullOrWhiteSpace(runpath);
                // Resolve executable path.
                if(!string.IsNullOrWhiteSpace(run) && !RunUpdate)
                {
                    throw new ApplicationException(
                        $"Could not resolve the update executable file.");
                }
                // Run the updater if specified and resolved.
                if (RunUpdate)
                {
                    Process.Start(runpath);
                }
                else
                {
                    MessageBox.Show(
                        icon: MessageBoxIcon.Information, 
                        buttons: MessageBoxButtons.OK, 
                        caption: "Success",
                        text: $"Installation successful.");
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show(
                    icon: MessageBoxIcon.Error, 
                    buttons: MessageBoxButtons.OK, 
                    caption: "Error",
                    text: $"An error occured. Reason:\r\n\r\n" +
                          $"[{ex.GetType().FullName}]\r\n{ex.Message}");
            }
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            var root = folder.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? folder
                : folder + Path.DirectorySeparatorChar;
            return path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                && path.Length > root.Length;
        }

        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Program.Install(
                Path.Combine(
                    Environment.GetFolderPath(RootFolder),
                    DeploymentSubdir),
                forceclean: false).Wait();
        }
    }
}
