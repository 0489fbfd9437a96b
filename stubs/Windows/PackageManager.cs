// Stand-in for Windows' package deployment API (Windows.Management.Deployment and the types it
// hands out), which exists only on Windows. Its store is the folder named by the environment
// variable APPX_ROOT: each installed package is a subfolder named by its full name
// Name_Version_Arch_ResourceId_PublisherId that holds AppxManifest.xml, and each user's
// registrations are a text file there named by the SID (the user name for the current user),
// one full name a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel;

namespace Windows.Management.Deployment
{
    public enum DeploymentOptions
    {
        None = 0,
        ForceApplicationShutdown = 1
    }

    public class PackageManager
    {
        private static string Root
        {
            get { return Path.GetFullPath(Environment.GetEnvironmentVariable("APPX_ROOT")); }
        }

        private static string UserFile(string userSecurityId)
        {
            return Path.Combine(Root, userSecurityId == "" ? Environment.UserName : userSecurityId);
        }

        public IEnumerable<Package> FindPackagesForUser(string userSecurityId)
        {
            string file = UserFile(userSecurityId);
            if (!File.Exists(file))
            {
                return new List<Package>();
            }
            return File.ReadAllLines(file).Where(line => line.Trim() != "")
                .Select(line => new Package(Path.Combine(Root, line.Trim()))).ToList();
        }

        public IEnumerable<Package> FindPackages(string packageFamilyName)
        {
            return Directory.GetDirectories(Root)
                .Where(folder => File.Exists(Path.Combine(folder, "AppxManifest.xml")))
                .Select(folder => new Package(folder))
                .Where(package => string.Equals(package.Id.FamilyName, packageFamilyName, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Registers for the current user the package of the store whose manifest it is given.
        /// </summary>
        public Task RegisterPackageAsync(Uri manifestUri, IEnumerable<Uri> dependencyPackageUris, DeploymentOptions deploymentOptions)
        {
            return Task.Run(() =>
            {
                string manifest = manifestUri.LocalPath.Replace('\\', Path.DirectorySeparatorChar);
                DirectoryInfo folder = new FileInfo(manifest).Directory;
                // Windows' file names are not case sensitive: any case of AppxManifest.xml will do.
                if (!string.Equals(Path.GetFileName(manifest), "AppxManifest.xml", StringComparison.OrdinalIgnoreCase)
                    || !File.Exists(Path.Combine(folder.FullName, "AppxManifest.xml"))
                    || folder.Parent == null || folder.Parent.FullName.TrimEnd(Path.DirectorySeparatorChar) != Root.TrimEnd(Path.DirectorySeparatorChar))
                {
                    throw new FileNotFoundException("No package of the store holds " + manifest, manifest);
                }
                string file = UserFile("");
                if (!File.Exists(file) || !File.ReadAllLines(file).Contains(folder.Name))
                {
                    File.AppendAllText(file, folder.Name + Environment.NewLine);
                }
            });
        }
    }
}

namespace Windows.ApplicationModel
{
    public class PackageId
    {
        public string FullName;
        public string FamilyName
        {
            get
            {
                string[] parts = FullName.Split('_');
                return parts[0] + "_" + parts[parts.Length - 1];
            }
        }
    }

    public class Package
    {
        public PackageId Id;
        public Windows.Storage.StorageFolder InstalledLocation;

        public Package(string folder)
        {
            Id = new PackageId { FullName = System.IO.Path.GetFileName(folder) };
            InstalledLocation = new Windows.Storage.StorageFolder { Path = folder };
        }
    }
}

namespace Windows.Storage
{
    public class StorageFolder
    {
        public string Path;
    }
}
