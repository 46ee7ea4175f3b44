namespace PairingToolGuiClient.Properties
{
    /// <summary>
    /// The texts and colours that the pages read.
    /// </summary>
    public static class Resources
    {
        public static string DisabledStatus => "Pairing Tool is disabled";

        public static string NoSmartphoneStatus => "No smartphone is paired";

        /// <summary>
        /// An "#AARRGGBB" value, as the pages pass it to BrushConverter.
        /// </summary>
        public static string DaldaBexNormalRedColor => "#FFD7263D";

        public static string HelpUrl => "https://help.example/";

        public static string ToggleTxtDisabledLine1 => "Enable Pairing Tool";

        public static string ToggleTxtLine1 => "Disable Pairing Tool";
    }
}
