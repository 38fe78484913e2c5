namespace Proxy.Mono.Utility.Threading {

    internal static partial class TaskExtensions {

        /// <summary>
        /// The result type of a TaskCompletionSource that stands for a Task with no result.
        /// </summary>
        private struct VoidTypeStruct { }
    }
}
