namespace Log
{
    /// <summary>
    /// Hands each log record to every callback added with AddCallback.
    /// </summary>
    public static class Logger
    {
        private static readonly object sync = new object();
        private static OnNewLogRecordDelegate callbacks;

        public static void AddCallback(OnNewLogRecordDelegate callback)
        {
            lock (sync)
            {
                callbacks += callback;
            }
        }

        public static void Log(string logRecord)
        {
            callbacks?.Invoke(logRecord);
        }
    }
}
