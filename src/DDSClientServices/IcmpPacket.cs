/*
 * Holds an ICMP header's fields, a one-byte type and code and then 16-bit checksum, identifier and
 * sequence, plus payload bytes.
 */
using System;

namespace DDSClientServices
{
	public class IcmpPacket
	{
		public IcmpPacket()
		{
		}

		public byte			Type;		//  8 bits = 1 byte
		public byte			SubCode = 0;	//  8 bits = 1 byte
		public ushort		CheckSum = 0;	// 16 bits = 2 byte
		public ushort		Identifier = 0;	// 16 bits = 2 byte
		public ushort		SequenceNumber = 0;	// 16 bits = 2 byte
		public byte[]		Data;
	}
}
