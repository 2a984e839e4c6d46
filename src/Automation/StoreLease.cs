namespace SolvaVik.Automation
{
    internal static class StoreLease
    {
        internal static bool CanDispatch(long now, long deadline)
        {
            // A deadline of 0 means no lease is open.
            return deadline == 0L || now >= deadline;
        }

        internal static bool Matches(int pendingToken, long pendingOwner, int token, long sender)
        {
            // Token 0 means no lease is pending, so no reply can match it.
            return pendingToken != 0 && token == pendingToken && sender == pendingOwner;
        }
    }
}
