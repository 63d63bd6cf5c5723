namespace QualaLio.UCCConstants
{
    public static class Constants
    {
        /// <summary>
        /// Built-in accessory table used when the Accessories registry key is missing: name, USB
        /// product id in hex, and whether the accessory has the UCC zone.
        /// </summary>
        public static readonly string[,] ACCESSORIES =
        {
            { "Collaboration Keyboard", "1441", "True" },
            { "Collaboration Keyboard 204A", "204A", "True" },
        };
    }
}
