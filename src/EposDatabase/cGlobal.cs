namespace EposDatabase
{
    /// <summary>
    /// Values shared by every part of the server.
    /// </summary>
    public static class cGlobal
    {
        // This till's record, loaded from the Ecr table by cTCPServer2.InitThisEcr.
        public static cECRRec gblThisEcr;
    }
}
