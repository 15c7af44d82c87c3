namespace EposDatabase
{
    /// <summary>
    /// A recordset over the TrackingMaster table, read into cTrackMasterRec a row at a time.
    /// </summary>
    public class cTrackingMaster : cRecordset
    {
    }
}
