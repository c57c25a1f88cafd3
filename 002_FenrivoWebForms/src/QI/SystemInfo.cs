using CorePCL;

namespace Fenrivo.WebForms.QI;

/// <summary>
/// The web platform's system-info service for the QI library; the library asks nothing of it here.
/// </summary>
internal class SystemInfo : ISystemInfoService
{
}
