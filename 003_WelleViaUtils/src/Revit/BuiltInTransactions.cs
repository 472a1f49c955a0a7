namespace WelleVia.Utils.Revit
{
    /// <summary>
    /// Names of transactions that Revit itself creates, kept so they can be recognised.
    /// </summary>
    public static class BuiltInTransactions
    {
        // Revit BuiltIn transactions
        public static readonly string TOGGLE_PIN = "Toggle Pin"; // Transaction toggling pinned state on the element in addition to selecting it using link's shift click functionality
    }
}
