using Fenrivo.WebForms.Common.DTO;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Hosting;

namespace Fenrivo.WebForms.QI;

/// <summary>
/// A user's favourite links, kept in one file per user under Favourites/ in the site.
/// </summary>
public class FavouriteItems
{
    private string _fileName;

    public List<FavouriteItem> Items { get; set; } = new List<FavouriteItem>();

    public static FavouriteItems LoadFromFile(string userName)
    {
        // ApplicationPhysicalPath, unlike MapPath, needs no HttpContext, which Mono loses after an await.
        var folder = Path.Combine(HostingEnvironment.ApplicationPhysicalPath, Controller.RootDir.TrimStart('~', '/'), "Favourites");
        var fileName = Path.Combine(folder, Uri.EscapeDataString(userName ?? "") + ".json");
        var result = File.Exists(fileName) ? JsonConvert.DeserializeObject<FavouriteItems>(File.ReadAllText(fileName)) : new FavouriteItems();
        result._fileName = fileName;
        return result;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_fileName));
        File.WriteAllText(_fileName, JsonConvert.SerializeObject(this));
    }
}
