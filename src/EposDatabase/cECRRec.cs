namespace EposDatabase
{
    /// <summary>
    /// One till: where its UDP listener is found.
    /// </summary>
    public class cECRRec
    {
        public int EcrNo { get; set; }

        public string IPAddress { get; set; } = string.Empty;

        public int UDPPort { get; set; }

        /// <summary>
        /// Fills the record from the current row of an open recordset over Ecr.
        /// </summary>
        public void InitFromDatabase(cRecordset objRs)
        {
            EcrNo = System.Convert.ToInt32(objRs["EcrNo"]);
            IPAddress = System.Convert.ToString(objRs["IPAddress"]);
            UDPPort = System.Convert.ToInt32(objRs["UDPPort"]);
        }
    }
}
