namespace GUI.Analytics
{
    /// <summary>
    /// Usage events: which cases are meshed and solved on which engine, which components are
    /// viewed. No endpoint is configured to receive them, so tracking records nothing and nothing
    /// leaves the machine.
    /// </summary>
    public static class Analytics
    {
        public static void TrackRun(string caseKind, string stage, string engine)
        {
        }

        public static void TrackMeshCase(string engine, string caseType)
        {
        }

        public static void TrackSimulateCase(string engine, string caseType)
        {
        }

        public static void TrackComponentView(string component)
        {
        }
    }

    /// <summary>
    /// Which toolbar tabs are opened. With no endpoint to report to, there is nothing to hook.
    /// </summary>
    public static class TabUsage
    {
        public static void Install()
        {
        }
    }
}
