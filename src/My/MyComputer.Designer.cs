namespace check_sophos_sec.My {
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Diagnostics;
    
    [EditorBrowsable(EditorBrowsableState.Never)]
    [GeneratedCode("MyTemplate", "10.0.0.0")]
    internal class MyComputer : global::Microsoft.VisualBasic.Devices.Computer {
        
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerHidden()]
        public MyComputer() {
        }
    }
}
