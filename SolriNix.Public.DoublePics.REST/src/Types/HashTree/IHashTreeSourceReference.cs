/*
 * One source of a hash-tree entry as the server and the local hash tree report it: the file name
 * it was integrated under, how many pictures reference it, and when, where and by whom it was
 * added.
 */
using System;

namespace SolriNix.Public.DoublePics.REST.Types.HashTree
{
    public interface IHashTreeSourceReference
    {
        string FileName { get; }

        int IntegrationCounter { get; }

        DateTimeOffset CreationTime { get; }

        string CreationMachineName { get; }

        string OnBehalfOfMachineName { get; }

        string CreationUser { get; }
    }
}
