using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle("ProcData")]
[assembly: AssemblyDescription("ProcGeomUI data-processing library. Safe to use with Add/Remove Programs.")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("QUASATO")]
[assembly: AssemblyProduct("ProcUI")]
[assembly: AssemblyCopyright("Copyright ©  2025")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// This sets the default COM visibility of types in the assembly to invisible.
// If you need to expose a type to COM, use [ComVisible(true)] on that type.
[assembly: ComVisible(false)]

// The following GUID is for the ID of the typelib if this project is exposed to COM.
[assembly: Guid("9ea4f010-c3b1-4cb5-a3ac-253e9a2d5b48")]

// manually edit AssemblyInfo
[assembly: AssemblyVersion("2.0.3.4")]
[assembly: AssemblyFileVersion("2.0.2")]
[assembly: System.Runtime.Versioning.TargetFramework(".NETCoreApp,Version=v8.0", FrameworkDisplayName = ".NET 8.0")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: Autodesk.AutoCAD.Runtime.ExtensionApplication(typeof(ProcUI.AcadUI.ProcRibbonApp))]
