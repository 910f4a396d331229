#region

using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using EmbeddedAssets;

#endregion

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle("MercatorResources")]
[assembly: AssemblyProduct("MercatorResources")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyCompany(DefaultData.CompanyName)]
[assembly: AssemblyCopyright("Copyright © 2011")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
// Setting ComVisible to false makes the types in this assembly not visible 
// to COM components.  If you need to access a type in this assembly from 
// COM, set the ComVisible attribute to true on that type.
[assembly: ComVisible(false)]
// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//
[assembly: AssemblyVersion(Version.VersionNumber)]
[assembly: AssemblyFileVersion(Version.VersionNumber)]
[assembly:
    NeutralResourcesLanguageAttribute("en-US", UltimateResourceFallbackLocation.Satellite)]
[assembly: AssemblyInfo("http://www.vendor.example")]
