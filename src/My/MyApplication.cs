/*
 * Declares the console application type of the Visual Basic My namespace, whose CommandLineArgs
 * App.Main reads its switches from.
 */
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.VisualBasic.ApplicationServices;

namespace BackupMonitor.My
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    [global::System.CodeDom.Compiler.GeneratedCode("MyTemplate", "10.0.0.0")]
    internal class MyApplication : ConsoleApplicationBase
    {
        [DebuggerNonUserCode]
        public MyApplication()
        {
        }
    }
}
