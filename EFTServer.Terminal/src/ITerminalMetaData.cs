/*
 * Describes a terminal driver by its interface name and the Type of its configuration.
 */
using System;

namespace EFTServer.Terminal
{
    public interface ITerminalMetaData
    {
        string Interface { get; }
        Type ConfigType { get; }
    }
}
