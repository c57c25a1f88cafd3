/*
 * Registers itself with ASP.NET hosting when built. When the host calls Stop, it logs the shutdown
 * reason and sets ShutdownRequested for code that polls it.
 */
using CorePCL;
using System;
using System.Web;
using System.Web.Hosting;

namespace Fenrivo.WebForms.QI;

internal class ShutdownWatcher : IRegisteredObject
{
    public ShutdownWatcher()
    {
        HostingEnvironment.RegisterObject(this);
    }

    public bool ShutdownRequested
    {
        get;
        private set;
    }

    public void Stop(bool immediate)
    {
        String s = $"Shutdown requested: {HostingEnvironment.ShutdownReason}\n";
        Log.WriteLine(s);
        Controller.WriteToLog(s, false);
        ShutdownRequested = true;
        // Unregistering tells the host this object no longer holds up the shutdown.
        HostingEnvironment.UnregisterObject(this);
    }
}
