namespace PNConfiguration.LoggerProvider
{
    /// <summary>
    /// Factory for creation logging objects. 
    /// </summary>
    public class LoggerProviderFactory
    {
        private LoggerProviderFactory()
        {
        }

        public enum ELoggingAppl
        {
            PNService,
            PNAdminClient
        };

        static readonly object mLockObj = new object();
        /// <summary>
        /// Creation is serialized because the constructor checks for a repository and then creates
        /// it; two threads doing that at once could both try to create the same one.
        /// </summary>
        public static ILoggerProvider Create(ELoggingAppl loggingAppl, string moduleName)
        {
            lock (mLockObj)
            {
                return new Log4netLogger(loggingAppl, moduleName);
            }
        }
    }
}
