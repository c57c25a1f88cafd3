/*
 * Holds client configuration: version, language, organisation and user details, main menu id, a
 * ClearCache number and UI texts.
 */
namespace Fenrivo.WebForms.Common.DataModel
{
    public class Configuration
    {
        public Configuration() { }

        public string Version { get; set; }
        public string Language { get; set; }
        public string OrganizationName { get; set; }
        public string UserName { get; set; }
        public string UserEmail { get; set; }
        public string MainMenuID { get; set; }
        public int ClearCache { get; set; }
        public UIText[] Texts { get; set; }
    }
}
