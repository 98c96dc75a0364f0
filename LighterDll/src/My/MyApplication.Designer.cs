using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
namespace LighterDll.My {
	[GeneratedCode("MyTemplate", "8.0.0.0")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal class MyApplication : global::Microsoft.VisualBasic.ApplicationServices.ApplicationBase {
		[DebuggerNonUserCode]
		public MyApplication() {
		}
	}
}
