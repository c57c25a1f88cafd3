/*
 * Base class for every item placed in a Container. It carries form and dataset ids, caption, bound
 * field name, order, action text, a control type and an item type string. Button, Edit, Grid,
 * Image, Label and Memo derive from it and add only their own display properties.
 */
namespace Fenrivo.WebForms.Common.DataModel
{
    public abstract class ContainerItem
    {
        /// <summary>
        /// String identifiers for specialised item kinds, all sharing the "QIMobile." prefix.
        /// </summary>
        public const string QIImage = "QIMobile.Image";
        public const string QIVCard = "QIMobile.vCard";
        public const string QIICalendar = "QIMobile.iCalendar";
        public const string QIBarcode = "QIMobile.BarCode";
        public const string QIBarcodeButton = "QIMobile.BarCodeButton";
        public const string QIEmail = "QIMobile.Email";
        public const string QITimer = "QIMobile.Timer";
        public const string QICommunicate = "QIMobile.Communicate";
        public const string QIMap = "QIMobile.Map";
        public const string QIPhone = "QIMobile.PhoneNo";
        public const string QIURL = "QIMobile.URL";
        public const string QIAttachment = "QIMobile.Attachment";
        public const string QIAttachmentOnline = "QIMobile.Attachment.Online";
        public const string QIGetCurrentLocation = "QIMobile.GetCurrentLocation";
        public const string QIGetCurrentLocationText = "QIMobile.GetCurrentGeolocation";
        public const string QIGetCurrentLocationReadOnly = "QIMobile.GetCurrentLocationRO";
        public const string QISignaturePad = "QIMobile.SignaturePad";
        public const string QIDownloadFile = "QIMobile.DownloadFile";
        public const string QIPrintFile = "QIMobile.PrintFile";
        public const string QIKanban = "QIMobile.KanbanTable";
        public const string QIMobileCurrentLocalTime = "QIMobile.CurrentLocalTime";
        public const string QIMobileQRCodeImage = "QIMobile.QRCodeImage";
        public const string QIMobileHTMLText = "QIMobile.HTMLText";
        public const string QIMobileDataSignature = "QIMobile.SignatureData";
        public const string QIMobileFontIcon = "QIMobile.FontIcon";
        
        public string PFPFID { get; set; }
        public string DSPFID { get; set; }
        public string Caption { get; set; }
        public string FieldName { get; set; }
        public int Order { get; set; }
        public string Action { get; set; }
        public ControlTypeEnum Type { get; set; }
        public string ItemType { get; set; }


        /// <summary>
        /// MemberwiseClone keeps the runtime type, so cloning a Grid returns a Grid, but reference
        /// members are shared: the clone's GridColumns is the same array as the original's.
        /// </summary>
        public ContainerItem Clone()
        {
            return (ContainerItem)this.MemberwiseClone();
        }
        /// <summary>
        /// Unknown is 0, so it is the value of an unset Type.
        /// </summary>
        public enum ControlTypeEnum
        {
            Unknown = 0,
            Button = 1,
            TileButton = 2,
            ButtonPicker = 3
        }
    }
}
