namespace Zenlanor.App
{
    static class Globals
    {
        /// <summary>
        /// Shared identifier string used to label handled exceptions.
        /// </summary>
        public const string HandledExceptionIdentifier = "HandledException";

        /// <summary>
        /// The code server's address; the ZENLANOR_SERVER environment variable points the app at
        /// another one.
        /// </summary>
        public static string ServerUrl => System.Environment.GetEnvironmentVariable("ZENLANOR_SERVER") ?? "https://www.sharecodes.example";
    }
}
