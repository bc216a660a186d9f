/*
 * Block device contract: fixed-size blocks addressed by LBA, plus identification strings and
 * disposal.
 */
namespace LanteVio.BlockDevices
{
using System;

public interface IDevice : IDisposable
{
	uint BlockLength {get;}
	uint LBACount {get;}
	string VendorIdentification {get;}
	string ProductIdentification {get;}
	string ProductRevisionLevel {get;}
	string VendorSpecific {get;}

	/// <summary>
	/// Moves count blocks starting at lba through buffer.
	/// </summary>
	void Write(byte[] buffer,uint lba,uint count);
	void Read(byte[] buffer,uint lba,uint count);
}
}
