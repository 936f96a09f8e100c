/*
 * The version information of a program: adds the application name, its combined suite name, the
 * deployment state (for example RTM) and the program's settings object, which callers cast to the
 * settings interfaces they need.
 */
using System;

namespace SolriNix.Public.Basics
{
    public interface IVersionHolderWithAppName : IVersionHolder
    {
        string AppName { get; }

        string CombinedSuiteAndAppName { get; }

        string DeploymentState { get; }

        DateTime BuildDate { get; }

        Version Version { get; }

        object AppSettings { get; }
    }
}
