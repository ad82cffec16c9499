namespace Zenlanor.App
{
    static class Globals
    {
        /// <summary>
        /// Shared identifier string used to label handled exceptions.
        /// </summary>
        public const string HandledExceptionIdentifier = "HandledException";
    }
}
