/*
 * Holds a listening target's required type and is the value type serialized into the targets
 * header.
 */
using CALTANOR.RelayProxy.Shared.DTO;
using System;

namespace CALTANOR.RelayProxy.Shared.Models;

public class ListeningTargetInfo
{
	public required ConnectorTargetType Type { get; set; }
}
