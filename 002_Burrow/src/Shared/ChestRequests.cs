namespace Burrow.Shared
{
    /// <summary>
    /// Every shared chest request starts with this header: the request id, then the id of the
    /// player who asks. The fields of the request's kind follow it.
    /// </summary>
    internal static class ChestRequests
    {
        internal struct Header
        {
            internal long RequestId;
            internal long PlayerId;
        }

        internal static ZPackage NewRequest(long requestId)
        {
            ZPackage package = new ZPackage();
            package.Write(requestId);
            package.Write(Player.m_localPlayer.GetPlayerID());
            return package;
        }

        internal static Header ReadHeader(ZPackage package)
        {
            return new Header { RequestId = package.ReadLong(), PlayerId = package.ReadLong() };
        }
    }
}
