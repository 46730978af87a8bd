using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("Obritia")]
[assembly: AssemblyDescription("Notes client for Windows Phone 8")]
[assembly: AssemblyProduct("Obritia")]
[assembly: ComVisible(false)]
[assembly: Guid("5f0d6b2e-8c1a-4c55-9d4e-2f7a1b3c9e01")]
// ObritiaAssemblyHelper.GetAssemblyVersion reports this version.
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: NeutralResourcesLanguage("zh-CN")]
