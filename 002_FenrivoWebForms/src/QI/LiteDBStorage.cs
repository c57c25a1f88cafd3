/*
 * Keeps cache files in one LiteDB database file at the application root, using each file name as
 * both the LiteDB file id and its filename.
 */
using CorePCL;
using LiteDB;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Hosting;

namespace Fenrivo.WebForms.QI;

internal class LiteDBStorage : IIsolatedStorage
{
    private readonly LiteDatabase _db;

    public LiteDBStorage()
    {
        _db = new LiteDatabase(HostingEnvironment.MapPath("~/FormCache.db"));
    }

    public Task<Stream> Create(string file)
    {
        // Removing the old entry first makes Create replace any earlier content instead of adding
        // to it.
        _db.FileStorage.Delete(file);
        return Task.FromResult(_db.FileStorage.OpenWrite(file, file) as Stream);
    }

    public Task<bool> Delete(string file)
    {
        return Task.FromResult(_db.FileStorage.Delete(file));
    }

    public Task<bool> Exists(string file)
    {
        return Task.FromResult(_db.FileStorage.Exists(file));
    }

    public Task<string[]> GetNames(string folder)
    {
        // The folder argument is ignored, and the id of every stored file is returned.
        return Task.FromResult(_db.FileStorage.FindAll().Select(x => x.Id)?.ToArray());
    }

    public Task<Stream> OpenRead(string file)
    {
        return Task.FromResult(_db.FileStorage.OpenRead(file) as Stream);
    }

    public Task<Stream> OpenWrite(string file)
    {
        return Task.FromResult(_db.FileStorage.OpenWrite(file, file) as Stream);
    }
}
