namespace GUI
{
    /// <summary>Placeholder until the stand-in's component server is known.</summary>
    public static class WidgetParamProxies
    {
        public static void Register()
        {
        }
    }
}
