/*
 * Exposes a single MyApplication instance, created once with the class and returned unchanged by
 * every read of the Application property.
 */
using System.Diagnostics;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace BackupMonitor.My
{
    [StandardModule]
    [HideModuleName]
    [global::System.CodeDom.Compiler.GeneratedCode("MyTemplate", "10.0.0.0")]
    internal static class MyProject
    {
        /// <summary>
        /// Shared by all callers for the life of the process.
        /// </summary>
        private static readonly MyApplication m_AppObject = new MyApplication();

        internal static MyApplication Application
        {
            [DebuggerHidden]
            get
            {
                return m_AppObject;
            }
        }
    }
}
