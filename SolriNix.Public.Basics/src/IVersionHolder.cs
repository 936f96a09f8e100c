/*
 * Build and product information of one assembly. Every part carries its own VersionHolder class
 * that implements these members explicitly and keeps BuildDate and Version as public members.
 */
namespace SolriNix.Public.Basics
{
    public interface IVersionHolder
    {
        string CompanyName { get; }

        string SuiteName { get; }

        string AssemblyFileVersion { get; }

        string VersionMajor { get; }

        string InformationalVersion { get; }

        string CopyrightString { get; }

        string VersionControlSystemID { get; }

        bool HasDebugCompilerSwitch { get; }

        bool HasTraceCompilerSwitch { get; }
    }
}
