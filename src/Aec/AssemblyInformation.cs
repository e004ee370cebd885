namespace Autodesk.Aec
{
    using System;
    using System.Security.Permissions;

    internal class AssemblyInformation
    {
        /// <summary>
        /// ModuleMajor and ModuleMinor match the first two parts of Version.
        /// </summary>
        public const string Version = "6.0.56.0";
        public const int ModuleMajor = 0x6;
        public const int ModuleMinor = 0x0;
        public const string AcadVersion = "18.0";
        public const string Copyright = "(C) Copyright Autodesk, Inc. 1998-2009. All rights reserved.";
    }
}
