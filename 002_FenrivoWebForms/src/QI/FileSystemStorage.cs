/*
 * Keeps form cache files as plain files under a folder of the web application, which the
 * constructor chooses and stores in _root for every later call. The name "appConfig" never touches
 * disk: Create, OpenRead and OpenWrite hand back a throwaway MemoryStream for it, and Exists
 * reports false. Errors are swallowed and reported as false or null results, except in Create,
 * which returns a faulted task.
 */
using CorePCL;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Hosting;

namespace Fenrivo.WebForms.QI;

internal class FileSystemStorage : IIsolatedStorage
{
    /// <summary>
    /// Any failure while mapping or creating the folder is ignored and can leave _root null. Later
    /// Path.Combine calls then throw inside each method's try, and the error surfaces as false,
    /// null or a faulted task.
    /// </summary>
    public FileSystemStorage()
    {
        try
        {
            if (Controller.RunningInPortal)
            {
                _root = HostingEnvironment.MapPath("~/Modules/QIWebForms/FormCache/");
            }
            else
            {
                _root = HostingEnvironment.MapPath("~/FormCache/");
            }
            if (!Directory.Exists(_root))
            {
                Directory.CreateDirectory(_root);
            }
        }
        catch (Exception)
        {
        }
    }

    public Task<Stream> Create(string file)
    {
        try
        {
            if ("appConfig".Equals(file))
            {
                return Task.FromResult(new MemoryStream() as Stream);
            }
            // Subfolders named in the path are created first, so a nested name works on a fresh
            // cache; File.Create truncates any existing file.
            String path = Path.Combine(_root, file);
            String folder = Path.GetDirectoryName(path);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            return Task.FromResult(File.Create(path) as Stream);
        }
        catch (Exception ex)
        {
            // A failed Task, so awaiting this after a failure throws the real error.
            return Task.FromException<Stream>(ex);
        }
    }

    public Task<bool> Delete(string file)
    {
        bool result = true;
        try
        {
            // File.Delete does not throw for a missing file, so true means only that no error
            // occurred.
            File.Delete(Path.Combine(_root, file));
        }
        catch (Exception)
        {
            result = false;
        }
        return Task.FromResult(result);
    }

    public Task<bool> Exists(string file)
    {
        try
        {
            if (!"appConfig".Equals(file))
            {
                return Task.FromResult(File.Exists(Path.Combine(_root, file)));
            }
        }
        catch (Exception)
        {
        }
        return Task.FromResult(false);
    }

    public Task<string[]> GetNames(string folder)
    {
        try
        {
            // A missing folder is created, so a new folder gives an empty array rather than null.
            // Only the names of files directly inside it are listed.
            var root = new DirectoryInfo(Path.Combine(_root, folder ?? String.Empty));
            if (!root.Exists)
            {
                root.Create();
            }
            return Task.FromResult(root.GetFiles()?.Select(f => f.Name)?.ToArray());
        }
        catch (Exception)
        {
        }
        return Task.FromResult(default(String[]));
    }

    public Task<Stream> OpenRead(string file)
    {
        try
        {
            if ("appConfig".Equals(file))
            {
                return Task.FromResult(new MemoryStream() as Stream);
            }
            return Task.FromResult(File.OpenRead(Path.Combine(_root, file)) as Stream);
        }
        catch (Exception)
        {
        }
        return Task.FromResult(default(Stream));
    }

    public Task<Stream> OpenWrite(string file)
    {
        try
        {
            if ("appConfig".Equals(file))
            {
                return Task.FromResult(new MemoryStream() as Stream);
            }

            // File.OpenWrite does not truncate, so shorter content leaves old bytes at the end;
            // Create gives a fresh file.
            return Task.FromResult(File.OpenWrite(Path.Combine(_root, file)) as Stream);
        }
        catch (Exception)
        {
        }
        return Task.FromResult(default(Stream));
    }

    private string _root;
}
