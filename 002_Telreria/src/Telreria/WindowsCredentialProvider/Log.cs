/*
 * Logging entry points whose bodies are all empty, so every call returns without effect.
 */
using System.Runtime.CompilerServices;
using System.Text;

namespace Telreria.WindowsCredentialProvider
{
    public static class Log
    {
        public static void LogText(string text)
        {
        }

        /// <summary>
        /// NoInlining keeps this a real call even though its body is empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogParameter(string name, object obj)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogMethodCall()
        {
        }

        /// <summary>
        /// Appends nothing, leaving the passed StringBuilder unchanged.
        /// </summary>
        public static void GetMembersAsString(object obj, StringBuilder sb)
        {
        }
    }
}
