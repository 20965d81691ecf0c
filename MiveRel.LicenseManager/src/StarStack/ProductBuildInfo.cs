/*
 * Holds assembly metadata as constant strings, and Program reads AssemblyVersion from here as the
 * platform build version.
 */
using System.Reflection;

namespace StarStack
{
    internal class ProductBuildInfo
    {
        /// <summary>
        /// Const values are copied into callers at compile time, so a change here takes effect only
        /// after a rebuild.
        /// </summary>
        public const string AssemblyVersion            = "1.0.1.2";
        public const string AssemblyCopyright          = "Copyright 2020 XXX";
        public const string AssemblyFileVersion        = "1.0.1.2";
        public const string AssemblyInformationalVersion = "1.0.1.2";
        public const string AssemblyTitle              = "MiveRel.VSALicenseManager";
        public const string AssemblyProduct            = "MiveRel VSA";
        public const string AssemblyCompany            = "MiveRel Software Inc.";
        public const string AssemblyDescription        = "MiveRel Software Inc.";
    }   
}
