/*
 * Bundles one typed payload in a single object. The payload can be free Data, a Form, a Record,
 * name/value params, UI texts, selection parameters, favourites, screen metrics or template HTML
 * and CSS. Alongside it travel an exception, a session identifier, a login type and a silent flag.
 */
using Fenrivo.WebForms.Common.DataModel;
using System;
using System.Collections.Generic;

namespace Fenrivo.WebForms.Common.DTO
{
    public class DataDTO
    {
        public string Type { get; set; }
        public object Data { get; set; }
        public Form FormData { get; set; }
        public Record Record { get; set; }
        public DTOParam[] DTOParams { get; set; }
        public Dictionary<string, string> Texts { get; set; }
        public SelectionParams SelectionParams { get; set; }
        public List<FavouriteItem> FavouriteItems { get; set; }
        public Screen Screen { get; set; }
        public string TemplateHtml { get; set; }
        public string TemplateCss { get; set; }

        /// <summary>
        /// Koristi se za upload servera
        /// </summary>
        public Exception Exception { get; set; }
        public string SSID { get; set; }
        public string LoginType { get; set; }
        public bool Silent { get; set; }
    }
}
