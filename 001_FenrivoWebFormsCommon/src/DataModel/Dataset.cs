namespace Fenrivo.WebForms.Common.DataModel
{
    public class Dataset
    {
        public string DSID { get; set; }
        public string DSPFID { get; set; }
        public string MasterDSPFID { get; set; }
        public string MasterIDParent { get; set; }
        public string InstanceID { get; set; }
        public string InnerDSDSID { get; set; }
        public string OuterDSDSID { get; set; }
        public string MasterFields { get; set; }

        /// <summary>
        /// Ako vraća sve zapise onda je RecordCount 0 (Vrijedi za Read). Ako je RecordCount > 0 znači da je filter napravljen na serveru, ili je DataSet za insert
        /// </summary>
        public int RecordCount { get; set; }

        /// <summary>
        /// For internal ClientBased DataSetHelper objects. This properties is NOT returned from server. When SilentSave = true, DataSetHelper does not perform synchronization and pending updates processing
        /// </summary>
        public bool SilentSave { get; set; }

        public int Type { get; set; }
        public int MergeMode { get; set; }
        public string Filter { get; set; }
        public string ActiveFilterID { get; set; }

        public Header Header { get; set; }
        public Record[] Records { get; set; }


    }

    /// <summary>
    /// A missing Header grants nothing, not even Read, although a new Header defaults Read to 1.
    /// </summary>
    public static class DatasetHelper
    {
        /// <summary>
        /// True only when RecordCount is positive and differs from the loaded count. RecordCount 50
        /// with 20 records means the filter ran on the server.
        /// </summary>
        public static bool FilterOnServer(this Dataset ds)
        {
            return ds.RecordCount > 0 && ds.RecordCount != ds.Records.Length;
        }

        public static bool IsReadOnly(this Dataset ds)
        {
            if (ds.Header == null) return false;

            // Only exactly 1 counts; any other value reads as not set.
            return ds.Header.ReadOnly == 1;
        }

        public static bool CanRead(this Dataset ds)
        {
            if (ds.Header == null) return false;

            return ds.Header.Read == 1;
        }

        public static bool CanInsert(this Dataset ds)
        {
            if (ds.Header == null) return false;

            return ds.Header.Insert == 1;
        }

        public static bool CanUpdate(this Dataset ds)
        {
            if (ds.Header == null) return false;

            return ds.Header.Update == 1;
        }

        public static bool CanDelete(this Dataset ds)
        {
            if (ds.Header == null) return false;

            return ds.Header.Delete == 1;
        }
    }
}
