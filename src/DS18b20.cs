namespace UPG
{
    public class DS18b20
    {
        /// <summary>
        /// The current test log's path: the chart window opens on it and sets it when another log
        /// is picked.
        /// </summary>
        public static string path = "";
    }
}
