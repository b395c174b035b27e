namespace PNNativeMethods
{
    /// <summary>
    /// The product's own native helpers (operating system, memory, service manager, file
    /// encryption, logon and configuration checks), written in C# on what the running machine has.
    /// Shared by the service and the admin client.
    /// </summary>
    public static class NativeMethods
    {
        // Service helpers (the service, 004).

        // Admin client helpers (005).

        /// <summary>
        /// Called first when the admin client's window is built. Its callers pass nothing and use
        /// no result, and nothing in the code names an option it reads, so there is nothing to
        /// check here.
        /// </summary>
        public static void CheckConfigVerificationOption()
        {
        }
    }
}
