/*
 * Describes a form: identifiers, caption, owner ids, its DataModule of datasets, the function
 * array, the Design of containers, description texts, and flags for caching, main menu, search bar
 * and F4 use.
 */
namespace Fenrivo.WebForms.Common.DataModel
{
    public class Form
    {
        public string PFPFID { get; set; }
        public string PFID { get; set; }
        public string ClearPFPFID { get; set; }
        public string ClearPFID { get; set; }
        public string ClientID { get; set; }
        public string Caption { get; set; }
        public string TimeStamp { get; set; }
        public string BUID { get; set; }
        public string UserID { get; set; }
        public string LoginID { get; set; }
        public DataModule DataModule { get; set; }
        public Function[] Functions;
        public Design Design { get; set; }
        public string Description { get; set; }
        public string DescriptionMarks { get; set; }

        /// <summary>
        /// Put true if you don't want to cache this form
        /// </summary>
        public bool NoCache { get; set; }
        public bool IsMainMenu { get; set; }
        public bool ShowSearchBar { get; set; }
        public bool IsF4 { get; set; }
        private string _templateName;
        /// <summary>
        /// Reading never yields null: an unset template name reads as "Default".
        /// </summary>
        public string TemplateName { get => _templateName ?? "Default"; set => _templateName = value; }

        /// <summary>
        /// Shallow copy: DataModule, Functions and Design are shared with the original, so changes
        /// to their contents show in both. ClientID, UserID, LoginID, NoCache and ShowSearchBar are
        /// not copied and keep their defaults.
        /// </summary>
        public Form Clone()
        {
            Form clone = new Form
            {
                PFPFID = this.PFPFID,
                PFID = this.PFID,
                ClearPFPFID = this.ClearPFPFID,
                ClearPFID = this.ClearPFID,
                Caption = this.Caption,
                TimeStamp = this.TimeStamp,
                BUID = this.BUID,
                DataModule = this.DataModule,
                Functions = this.Functions,
                Design = this.Design,
                Description = this.Description,
                DescriptionMarks = this.DescriptionMarks,
                IsMainMenu = this.IsMainMenu,
                IsF4 = this.IsF4,
                TemplateName = this.TemplateName
            };

            return clone;
        }
    }

}
