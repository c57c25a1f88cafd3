/*
 * Satisfies IIsolatedStorage without keeping anything: each write goes into a new MemoryStream
 * that is then dropped, and reads get an empty stream. Exists is always false, Delete always true
 * and GetNames empty.
 */
using CorePCL;
using System.IO;
using System.Threading.Tasks;

namespace Fenrivo.WebForms.QI;

internal class DummyStorage : IIsolatedStorage
{
    public Task<Stream> Create(string file)
    {
        return Task.FromResult(new MemoryStream() as Stream);
    }

    public Task<bool> Delete(string file)
    {
        return Task.FromResult(true);
    }

    public Task<bool> Exists(string file)
    {
        return Task.FromResult(false);
    }

    public Task<string[]> GetNames(string folder)
    {
        return Task.FromResult(new string[] { });
    }

    public Task<Stream> OpenRead(string file)
    {
        return Task.FromResult(new MemoryStream() as Stream);
    }

    public Task<Stream> OpenWrite(string file)
    {
        return Task.FromResult(new MemoryStream() as Stream);
    }
}
