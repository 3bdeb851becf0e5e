/*
 * Limits how many distinct remote IP addresses the server accepts, and holds a block-based hashing
 * routine. Init empties the list of admitted addresses and sets the cap to two. AllowConnection is
 * then called per incoming endpoint: it admits an address already on the list, or a new one while
 * the list is below the cap. The list is only read or grown under its SyncRoot lock.
 * GenerateCryptohash pads a message to a multiple of 64 bytes and seeds a caller-supplied word
 * buffer through MDInit. It then runs MDCompress over every block but the last and ends with
 * MDFinish; the round helpers supply the mixing steps.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using Microsoft.Win32;
using System.Security;
using System.Security.Cryptography;
using System.Collections;

namespace DDSServer
{
	/// <summary>
	/// Class to track end point request (i.e. limit remote nodes)
	/// </summary>
	public partial class RemoteEndPointTracker
	{
		/// <summary>
		/// One admitted address. Entries are matched by this string alone, so two endpoints on the
		/// same IP but different ports count as a single node.
		/// </summary>
		private class OurEndPoint
		{
			/// <summary>
			/// Filled from IPAddress.ToString and compared with ordinal string equality, so an IPv4
			/// address and its IPv4-mapped IPv6 text are separate entries.
			/// </summary>
			public string m_szIP;
		}

		// Set to control the total number of nodes allowed
		private System.Collections.ArrayList m_EndPointList = new ArrayList();
		/// <summary>
		/// The field starts at 1, but Init overwrites it with 2, so the limit in force depends on
		/// Init having run before the first AllowConnection call.
		/// </summary>
		private int m_iTotalRemoteNodesAllowed = 1;

		public RemoteEndPointTracker()
		{
		}
		/// <summary>
		/// Forgets every admitted address and sets the cap to two; it always returns true and never
		/// writes szErrorMsg.
		/// </summary>
		public bool Init(ref string szErrorMsg)
		{
			m_EndPointList.Clear();
			SetTotalRemoteNodesAllowed(2);
			return true;
		}
		private void SetTotalRemoteNodesAllowed(int i)
		{
			m_iTotalRemoteNodesAllowed = i;
		}

		/// <summary>
		/// A refused address is not recorded, so it keeps being refused until Init clears the list.
		/// Example with cap 2: A is admitted (count 1), B is admitted (count 2), C is refused, and
		/// A on another port returns true because it is already listed.
		/// </summary>
		public bool AllowConnection(IPEndPoint ep)
		{
			// Default to not allowing new endpoint connection
			bool bRetVal = false;

			// Any exception is swallowed and leaves bRetVal false, so the connection is refused; a
			// null ep, which throws on ep.Address, ends up here.
			try
			{
				// The lookup and the add happen under one lock, so two threads cannot both see a
				// free slot and push the list past the cap.
				lock( m_EndPointList.SyncRoot )
				{
					// Check to see if this end point has already been accepted(we are tracking IP addresses here)
					IPAddress address = ep.Address;
					string szNewIP = address.ToString();
					
					for( int i = 0; i != m_EndPointList.Count; i++ )
					{
						OurEndPoint pEP = (OurEndPoint)m_EndPointList[ i ];
						// Returning inside the lock releases it, and an address already on the
						// list is admitted without using another slot.
						if( pEP.m_szIP == szNewIP )
						{
							// Already got this IP connected
							return true;
						}
					}

					// Not got this end point
					// Check against remote node spec
					if( m_EndPointList.Count < m_iTotalRemoteNodesAllowed )
					{
						// Still got capacity for new IP
						OurEndPoint pNew = new OurEndPoint();
						pNew.m_szIP = szNewIP;

						m_EndPointList.Add( pNew );
						bRetVal = true;
					}
				}
			}
			catch
			{
			}

			return bRetVal;
		}

		
		/* generates a cryptographic hash from the given message */
		public unsafe void GenerateCryptohash(byte[] byteMessage, uint[] dwHash)
		{
			/* get the lenth of the message */
			uint dwMessageLength = (uint)byteMessage.Length;
			/* compute the number of padding bytes to be added */
			uint dwPadding = 64u - dwMessageLength % 64u;
			if (dwPadding == 0)
				dwPadding = 64u;
			/* allocate memory for the message and padding */
			uint dwTotalMessageLength = dwMessageLength + dwPadding;
			// Example: a 100-byte message gives 100 % 64 = 36, padding 28, total 128 bytes; a
			// 64-byte message gets a full 64 bytes of padding, also total 128.
			byte[] byteTotalMessage = new byte[dwTotalMessageLength];
			// The message fills the front of the buffer; the padding bytes stay zero from
			// allocation except the marker byte written next.
			byteMessage.CopyTo(byteTotalMessage, 0);

			// Padding is at least one byte, so dwMessageLength always indexes inside the buffer,
			// even for an empty message.
			byteTotalMessage[dwMessageLength] = 8;

			/* compute the cryptographic hash for the given message */
			MDInit(dwHash);
			// Total blocks minus one, so the loop compresses every block except the last. Example:
			// 128 bytes gives 2 blocks and 1 MDCompress call; a 64-byte total gives none.
			uint dwNumberOfIterations = dwTotalMessageLength / 64u;
			dwNumberOfIterations--;
			// Pins both arrays so the raw pointers stay valid while each block is read as 16 words
			// and the hash words are updated in place; dwHash must hold at least six words.
			fixed(byte* pTotalMessage = &byteTotalMessage[0])
			{
				fixed(uint* pHash = &dwHash[0])
				{
					int iPos = 0;
					for (uint i = 0; i != dwNumberOfIterations; i++)
					{
						// Reads the 64 bytes at iPos as 16 uints in machine byte order, so on
						// little-endian hardware byte 0 is the low byte of word 0.
						MDCompress(pHash, (uint*)(pTotalMessage+iPos));
						iPos += 64;
					}			
					// 8 * 64 - 1 = 511; this value, LO = 0 and the start of the padded buffer are
					// what MDFinish receives.
					uint dwShift = 8 * 64 - 1;
					uint LO = 0;
					MDFinish(pHash, pTotalMessage, dwShift, LO);
				}
			}
		}

		/// <summary>
		/// Writes fixed starting values into words 0 to 5, overwriting whatever the caller's buffer
		/// held; MDCompress later changes only words 0 to 4.
		/// </summary>
		private void MDInit(uint[] dwMDBuf)
		{
			/* load magic initialization constants */
			dwMDBuf[0] = 0x67452301;
			dwMDBuf[1] = 0xefcdab89;
			dwMDBuf[2] = 0x98badcfe;
			dwMDBuf[3] = 0x10325476;
			dwMDBuf[4] = 0xc3d2e1f0;
			dwMDBuf[5] = 0x98227a3d;
		}

		/// <summary>
		/// Two five-word lines (a to e and f to j) start from the same hash words. Each line runs
		/// five rounds of 16 steps that read the block words in its own fixed order. Both results
		/// are then folded back into the buffer.
		/// </summary>
		private unsafe void MDCompress(uint* pdwMDBuf, uint* X)
		{
			uint a = *pdwMDBuf;
			uint b = *(pdwMDBuf + 1);
			uint c = *(pdwMDBuf + 2);
			uint d = *(pdwMDBuf + 3);
			uint e = *(pdwMDBuf + 4);
			uint f = *pdwMDBuf;
			uint g = *(pdwMDBuf + 1);
			uint h = *(pdwMDBuf + 2);
			uint i = *(pdwMDBuf + 3);
			uint j = *(pdwMDBuf + 4);

			/* round 1 */
			FF1(ref a, b, ref c, d, e, *X, 11);
			FF1(ref e, a, ref b, c, d, *(X+1), 14);
			FF1(ref d, e, ref a, b, c, *(X+2), 15);
			FF1(ref c, d, ref e, a, b, *(X+3), 12);
			FF1(ref b, c, ref d, e, a, *(X+4), 5);
			FF1(ref a, b, ref c, d, e, *(X+5), 8);
			FF1(ref e, a, ref b, c, d, *(X+6), 7);
			FF1(ref d, e, ref a, b, c, *(X+7), 9);
			FF1(ref c, d, ref e, a, b, *(X+8), 11);
			FF1(ref b, c, ref d, e, a, *(X+9), 13);
			FF1(ref a, b, ref c, d, e, *(X+10), 14);
			FF1(ref e, a, ref b, c, d, *(X+11), 15);
			FF1(ref d, e, ref a, b, c, *(X+12), 6);
			FF1(ref c, d, ref e, a, b, *(X+13), 7);
			FF1(ref b, c, ref d, e, a, *(X+14), 9);
			FF1(ref a, b, ref c, d, e, *(X+15), 8);

			/* round 2 */
			FF2(ref e, a, ref b, c, d, *(X+7), 7);
			FF2(ref d, e, ref a, b, c, *(X+4), 6);
			FF2(ref c, d, ref e, a, b, *(X+13), 8);
			FF2(ref b, c, ref d, e, a, *(X+1), 13);
			FF2(ref a, b, ref c, d, e, *(X+10), 11);
			FF2(ref e, a, ref b, c, d, *(X+6), 9);
			FF2(ref d, e, ref a, b, c, *(X+15), 7);
			FF2(ref c, d, ref e, a, b, *(X+3), 15);
			FF2(ref b, c, ref d, e, a, *(X+12), 7);
			FF2(ref a, b, ref c, d, e, *(X+0) , 12);
			FF2(ref e, a, ref b, c, d, *(X+9), 15);
			FF2(ref d, e, ref a, b, c, *(X+5), 9);
			FF2(ref c, d, ref e, a, b, *(X+2), 11);
			FF2(ref b, c, ref d, e, a, *(X+14), 7);
			FF2(ref a, b, ref c, d, e, *(X+11), 13);
			FF2(ref e, a, ref b, c, d, *(X+8), 12);

			/* round 3 */
			FF3(ref d, e, ref a, b, c, *(X+3), 11);
			FF3(ref c, d, ref e, a, b, *(X+10), 13);
			FF3(ref b, c, ref d, e, a, *(X+14), 6);
			FF3(ref a, b, ref c, d, e, *(X+4), 7);
			FF3(ref e, a, ref b, c, d, *(X+9), 14);
			FF3(ref d, e, ref a, b, c, *(X+15), 9);
			FF3(ref c, d, ref e, a, b, *(X+8), 13);
			FF3(ref b, c, ref d, e, a, *(X+1), 15);
			FF3(ref a, b, ref c, d, e, *(X+2), 14);
			FF3(ref e, a, ref b, c, d, *(X+7), 8);
			FF3(ref d, e, ref a, b, c, *(X+0), 13);
			FF3(ref c, d, ref e, a, b, *(X+6), 6);
			FF3(ref b, c, ref d, e, a, *(X+13), 5);
			FF3(ref a, b, ref c, d, e, *(X+11), 12);
			FF3(ref e, a, ref b, c, d, *(X+5), 7);
			FF3(ref d, e, ref a, b, c, *(X+12), 5);

			/* round 4 */
			FF4(ref c, d, ref e, a, b, *(X+1), 11);
			FF4(ref b, c, ref d, e, a, *(X+9), 12);
			FF4(ref a, b, ref c, d, e, *(X+11), 14);
			FF4(ref e, a, ref b, c, d, *(X+10), 15);
			FF4(ref d, e, ref a, b, c, *(X+0), 14);
			FF4(ref c, d, ref e, a, b, *(X+8), 15);
			FF4(ref b, c, ref d, e, a, *(X+12), 9);
			FF4(ref a, b, ref c, d, e, *(X+4), 8);
			FF4(ref e, a, ref b, c, d, *(X+13), 9);
			FF4(ref d, e, ref a, b, c, *(X+3), 14);
			FF4(ref c, d, ref e, a, b, *(X+7), 5);
			FF4(ref b, c, ref d, e, a, *(X+15), 6);
			FF4(ref a, b, ref c, d, e, *(X+14), 8);
			FF4(ref e, a, ref b, c, d, *(X+5), 6);
			FF4(ref d, e, ref a, b, c, *(X+6), 5);
			FF4(ref c, d, ref e, a, c, *(X+2), 12);

			/* round 5 */
			FF5(ref b, c, ref d, e, a, *(X+4), 9);
			FF5(ref a, b, ref c, d, e, *(X+0), 15);
			FF5(ref e, a, ref b, c, d, *(X+5), 5);
			FF5(ref d, e, ref a, b, c, *(X+9), 11);
			FF5(ref c, d, ref e, a, b, *(X+7), 6);
			FF5(ref b, c, ref d, e, a, *(X+12), 8);
			FF5(ref a, b, ref c, d, e, *(X+2), 13);
			FF5(ref e, a, ref b, c, d, *(X+10), 12);
			FF5(ref d, e, ref a, b, c, *(X+14), 5);
			FF5(ref c, d, ref e, a, b, *(X+1), 12);
			FF5(ref b, c, ref d, e, a, *(X+3), 13);
			FF5(ref a, b, ref c, d, e, *(X+8), 14);
			FF5(ref e, a, ref b, c, d, *(X+11), 11);
			FF5(ref d, e, ref a, b, c, *(X+6), 8);
			FF5(ref c, d, ref e, a, c, *(X+15), 5);
			FF5(ref b, c, ref d, e, a, *(X+13), 6);
			/* parallel round 1 */

			FFF5(ref f, g, ref h, i, j, *(X+5), 8);
			FFF5(ref j, f, ref g, h, i, *(X+14), 9);
			FFF5(ref i, j, ref f, g, h, *(X+7), 9);
			FFF5(ref h, i, ref j, f, g, *(X+0), 11);
			FFF5(ref g, h, ref i, j, f, *(X+9), 13);
			FFF5(ref f, g, ref h, i, j, *(X+2), 15);
			FFF5(ref j, f, ref g, h, i, *(X+11), 15);
			FFF5(ref i, j, ref f, g, h, *(X+4), 5);
			FFF5(ref h, i, ref j, f, g, *(X+13), 7);
			FFF5(ref g, h, ref i, j, f, *(X+6), 7);
			FFF5(ref f, g, ref h, i, j, *(X+15), 8);
			FFF5(ref j, f, ref g, h, i, *(X+8), 11);
			FFF5(ref i, j, ref f, g, h, *(X+1), 14);
			FFF5(ref h, i, ref j, f, h, *(X+10), 14);
			FFF5(ref g, h, ref i, j, f, *(X+3), 12);
			FFF5(ref f, g, ref h, i, j, *(X+12), 6);
			/* parallel round 2 */
			FFF4(ref j, f, ref g, h, i, *(X+6), 9);
			FFF4(ref i, j, ref f, g, h, *(X+11), 13);
			FFF4(ref h, i, ref j, f, g, *(X+3), 15);
			FFF4(ref g, h, ref i, j, f, *(X+7), 7);
			FFF4(ref f, g, ref h, i, j, *(X+0), 12);
			FFF4(ref j, f, ref g, h, i, *(X+13), 8);
			FFF4(ref i, j, ref f, g, h, *(X+5), 9);
			FFF4(ref h, i, ref j, f, g, *(X+10), 11);
			FFF4(ref g, h, ref i, j, f, *(X+14), 7);
			FFF4(ref f, g, ref h, i, j, *(X+15), 7);
			FFF4(ref j, f, ref g, h, i, *(X+8), 12);
			FFF4(ref i, j, ref f, g, h, *(X+12), 7);
			FFF4(ref h, i, ref j, f, h, *(X+4), 6);
			FFF4(ref g, h, ref i, j, f, *(X+9), 15);
			FFF4(ref f, g, ref h, i, j, *(X+1), 13);
			FFF4(ref j, f, ref g, h, i, *(X+2), 11);

			/* parallel round 3 */
			FFF3(ref i, j, ref f, g, h, *(X+15), 9);
			FFF3(ref h, i, ref j, f, g, *(X+5), 7);
			FFF3(ref g, h, ref i, j, f, *(X+1), 15);
			FFF3(ref f, g, ref h, i, j, *(X+3), 11);
			FFF3(ref j, f, ref g, h, i, *(X+7), 8);
			FFF3(ref i, j, ref f, g, h, *(X+14), 6);
			FFF3(ref h, i, ref j, f, g, *(X+6), 6);
			FFF3(ref g, h, ref i, j, f, *(X+9), 14);
			FFF3(ref f, g, ref h, i, j, *(X+11), 12);
			FFF3(ref j, f, ref g, h, i, *(X+8), 13);
			FFF3(ref i, j, ref f, g, h, *(X+12), 5);
			FFF3(ref h, i, ref j, f, h, *(X+2), 14);
			FFF3(ref g, h, ref i, j, f, *(X+10), 13);
			FFF3(ref f, g, ref h, i, j, *(X+0), 13);
			FFF3(ref j, f, ref g, h, i, *(X+4), 7);
			FFF3(ref i, j, ref f, g, h, *(X+13), 5);
			/* parallel round 4 */
			FFF2(ref h, i, ref j, f, g, *(X+8), 15);
			FFF2(ref g, h, ref i, j, f, *(X+6), 5);
			FFF2(ref f, g, ref h, i, j, *(X+4), 8);
			FFF2(ref j, f, ref g, h, i, *(X+1), 11);
			FFF2(ref i, j, ref f, g, h, *(X+3), 14);
			FFF2(ref h, i, ref j, f, g, *(X+11), 14);
			FFF2(ref g, h, ref i, j, f, *(X+15), 6);
			FFF2(ref f, g, ref h, i, j, *(X+0), 14);
			FFF2(ref j, f, ref g, h, i, *(X+5), 6);
			FFF2(ref i, j, ref f, g, h, *(X+12), 9);
			FFF2(ref h, i, ref j, f, h, *(X+2), 12);
			FFF2(ref g, h, ref i, j, f, *(X+13), 9);
			FFF2(ref f, g, ref h, i, j, *(X+9), 12);
			FFF2(ref j, f, ref g, h, i, *(X+7), 5);
			FFF2(ref i, j, ref f, g, h, *(X+10), 15);
			FFF2(ref h, i, ref j, f, g, *(X+14), 8);

			/* parallel round 5 */
			FFF1(ref g, h, ref i, j, f, *(X+12), 8);
			FFF1(ref f, g, ref h, i, j, *(X+15), 5);
			FFF1(ref j, f, ref g, h, i, *(X+10), 12);
			FFF1(ref i, j, ref f, g, h, *(X+4), 9);
			FFF1(ref h, i, ref j, f, g, *(X+1), 12);
			FFF1(ref g, h, ref i, j, f, *(X+5), 5);
			FFF1(ref f, g, ref h, i, j, *(X+8), 14);
			FFF1(ref j, f, ref g, h, i, *(X+7), 6);
			FFF1(ref i, j, ref f, g, h, *(X+6), 8);
			FFF1(ref h, i, ref j, f, h, *(X+2), 13);
			FFF1(ref g, h, ref i, j, f, *(X+13), 6);
			FFF1(ref f, g, ref h, i, j, *(X+15), 5);
			FFF1(ref j, f, ref g, h, i, *(X+0), 15);
			FFF1(ref i, j, ref f, g, h, *(X+3), 13);
			FFF1(ref h, i, ref j, f, g, *(X+9), 11);
			FFF1(ref g, h, ref i, j, f, *(X+11), 11);

			// Each new word is an old word from the next position plus one word from each line;
			// for example, new word 1 = old word 2 + d + j. Word 0 is built in i and stored last
			// because its old value is still needed for word 4.
			i += c + *(pdwMDBuf + 1);
			*(pdwMDBuf + 1) = *(pdwMDBuf + 2) + d + j;
			*(pdwMDBuf + 2) = *(pdwMDBuf + 3) + e + f;
			*(pdwMDBuf + 3) = *(pdwMDBuf + 4) + a + g;
			*(pdwMDBuf + 4) = *(pdwMDBuf) + b + h;
			*(pdwMDBuf) = i;
		}

		/* ROTATE_LEFT rotates a uint32 to the left n bits */
		private uint ROL(uint x, uint n)		
		{
			// C# masks shift counts to five bits, so n = 0 returns x unchanged. Example:
			// ROL(0x80000001, 1) = 0x00000003.
			return (((x) << (int)(n)) | ((x) >> ((int)(32 - (n)))));
		}

		/* F1 to F5 are the basic hash functions */
		private uint F1(uint x, uint y, uint z)	
		{
			// Bitwise parity of the three inputs.
			return (((x) ^ (y) ^ (z)));
		}
		private uint F2(uint x, uint y, uint z)	
		{
			// Bitwise select: each bit comes from y where x is 1 and from z where x is 0.
			return ((((x) & (y)) | ((~x) & (z))));
		}
		private uint F3(uint x, uint y, uint z)	
		{
			return ((((x) | (~(y))) ^ (z)));
		}
		private uint F4(uint x, uint y, uint z)		
		{
			// Bitwise select driven by z: each bit comes from x where z is 1 and from y where z is
			// 0.
			return ((((x) & (z)) | ((y) & (~(z)))));
		}
		private uint F5(uint x, uint y, uint z)		
		{
			return ((((x) ^ ((y) | ~(z)))));
		}


		/* FF1 to FF5 are the transformations for the rounds, FFF1 to FFF5 for the parallel rounds */
		private void FF1(ref uint a, uint b, ref uint c, uint d, uint e, uint x, uint s) 
		{
			// a becomes ROL(a + F1(b, c, d) + x, s) + e with uint wraparound, then c is rotated
			// left by 10.
			a += F1(b, c, d) + x;			
			a = ROL(a, s) + e;
			c = ROL(c, 10);
		}
		private void FF2(ref uint a, uint b, ref uint c, uint d, uint e, uint x, uint s) 
		{
			// Same shape as FF1, but a fixed constant is added after F2.
			a += F2(b, c, d) + 0x5a827999;			
			a = ROL(a, s) + e;
			c = ROL(c, 10);
		}
		private void FF3(ref uint a, uint b, ref uint c, uint d, uint e, uint x, uint s) 
		{
			a += F3(b, c, d) + 0x6ed9eba1;			
			a = ROL(a, s) + e;
			c = ROL(c, 10);
		}
		private void FF4(ref uint a, uint b, ref uint c, uint d, uint e, uint x, uint s) 
		{
			a += F4(b, c, d) + 0x8f1bbcdc;			
			a = ROL(a, s) + e;
			c = ROL(c, 10);
		}
		private void FF5(ref uint a, uint b, ref uint c, uint d, uint e, uint x, uint s) 
		{
			a += F5(b, c, d) + 0xa953fd4e;			
			a = ROL(a, s) + e;
			c = ROL(c, 10);
		}
		private void FFF1(ref uint a, uint b, ref uint c, uint d, uint e, uint x, uint s) 
		{
			// Same computation as FF1; it is used for the last round of the second line.
			a += F1(b, c, d) + x;			
			a = ROL(a, s) + e;
			c = ROL(c, 10);
		}
		private void FFF2(ref uint a, uint b, ref uint c, uint d, uint e, uint x, uint s) 
		{
			a += F2(b, c, d) + 0x7a6d76e9;			
			a = ROL(a, s) + e;
			c = ROL(c, 10);
		}
		private void FFF3(ref uint a, uint b, ref uint c, uint d, uint e, uint x, uint s) 
		{
			a += F3(b, c, d) + 0x6d703ef3;			
			a = ROL(a, s) + e;
			c = ROL(c, 10);
		}
		private void FFF4(ref uint a, uint b, ref uint c, uint d, uint e, uint x, uint s) 
		{
			a += F4(b, c, d) + 0x5c4dd124;			
			a = ROL(a, s) + e;
			c = ROL(c, 10);
		}
		private void FFF5(ref uint a, uint b, ref uint c, uint d, uint e, uint x, uint s) 
		{
			a += F5(b, c, d) + 0x50a28be6;			
			a = ROL(a, s) + e;
			c = ROL(c, 10);
		}

	}
}
