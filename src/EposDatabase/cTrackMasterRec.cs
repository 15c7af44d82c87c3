/*
 * Holds one TrackingMaster row, filled by InitFromDatabase from the row a cTrackingMaster
 * currently stands on, with each column converted to its field's type as it is read.
 */
using System;

namespace EposDatabase
{
    /// <summary>
    /// One row of TrackingMaster: a track (an open sale) and who holds it.
    /// </summary>
    public class cTrackMasterRec
    {
        public string m_szFileName = string.Empty;
        public int m_Offset;
        public int m_Type;
        public int m_iOnEcr;
        public decimal m_dSubTotal;
        public long m_lLocation;
        public bool m_bSaleSuspend;
        public bool m_bTraining;
        public long m_lClerkLastUsed;
        public long m_lClerkForNextPickup;
        public bool m_bLocal;
        public long m_lLockedToClerk;
        public int m_iEFTLockedByECR;
        public long m_lTotalJournalItems;

        public int PLUCount { get; set; }

        public bool IsEngineerTrack { get; set; }

        /// <summary>
        /// Fills every field from the current row of an open cTrackingMaster.
        /// </summary>
        public void InitFromDatabase(cTrackingMaster objTbl)
        {
            // Some column names differ from the fields: TrackOffset, TrackType and LocalTrack fill
            // m_Offset, m_Type and m_bLocal. A NULL column reads as DBNull; Convert.ToString turns
            // it into an empty string, but the numeric and Boolean conversions throw, leaving the
            // fields before it already set.
            m_szFileName = Convert.ToString(objTbl["FileName"]);
            m_Offset = Convert.ToInt32(objTbl["TrackOffset"]);
            m_Type = Convert.ToInt32(objTbl["TrackType"]);
            m_iOnEcr = Convert.ToInt32(objTbl["OnEcr"]);
            // SubTotal is read as a decimal, so the amount keeps its exact value.
            m_dSubTotal = Convert.ToDecimal(objTbl["SubTotal"]);
            m_lLocation = Convert.ToInt64(objTbl["Location"]);
            m_bSaleSuspend = Convert.ToBoolean(objTbl["SaleSuspend"]);
            m_bTraining = Convert.ToBoolean(objTbl["Training"]);
            m_lClerkLastUsed = Convert.ToInt64(objTbl["ClerkLastUsed"]);
            PLUCount = Convert.ToInt32(objTbl["PLUCount"]);
            m_lClerkForNextPickup = Convert.ToInt64(objTbl["ClerkForNextPickup"]);
            m_bLocal = Convert.ToBoolean(objTbl["LocalTrack"]);
            m_lLockedToClerk = Convert.ToInt64(objTbl["LockedToClerk"]);
            m_iEFTLockedByECR = Convert.ToInt32(objTbl["EFTLockedByECR"]);
            IsEngineerTrack = Convert.ToBoolean(objTbl["IsEngineerTrack"]);
            m_lTotalJournalItems = Convert.ToInt64(objTbl["TotalJournalItems"]);
        }
    }
}
