using System;

namespace alteNor.Helpers
{
    /// <summary>
    /// Notifies subscribers of a save success or a save error.
    /// </summary>
    internal static class SaveNotifier
    {
        /// <summary>
        /// Raised by <see cref="NotifySuccess"/>.
        /// </summary>
        public static event Action<string?>? OnSaveSuccess;

        /// <summary>
        /// Raised by <see cref="NotifyError"/>.
        /// </summary>
        public static event Action<string?>? OnSaveError;

        /// <summary>
        /// Does nothing when no handler is subscribed. Handlers run synchronously on the caller's
        /// thread.
        /// </summary>
        public static void NotifySuccess(string? context = null) => OnSaveSuccess?.Invoke(context);

        public static void NotifyError(string? context = null) => OnSaveError?.Invoke(context);
    }
}
