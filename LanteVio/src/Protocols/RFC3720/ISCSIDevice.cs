namespace LanteVio.Protocols.RFC3720
{
using System;

public interface ISCSIDevice : IDisposable
{
	/// <summary>
	/// Handles one SCSI command descriptor block and its data, and returns the response bytes.
	/// </summary>
	byte[] Process(byte[] cdb,byte[] data);
}
}
