using System;

namespace DDSServer
{
	/// <summary>
	/// The finishing step of the hash that GenerateCryptohash computes with MDInit and MDCompress.
	/// </summary>
	public partial class RemoteEndPointTracker
	{
		/* puts the last bytes of the message, the padding bit and the message length in bits into
		   a final block, and compresses it into the hash */
		private unsafe void MDFinish(uint* pdwMDBuf, byte* strptr, uint lswlen, uint mswlen)
		{
			uint[] X = new uint[16];	/* message words */

			/* put bytes from strptr into X */
			for (uint i = 0; i < (lswlen & 63); i++)
			{
				/* byte i goes into word X[i div 4] at pos. 8*(i mod 4) */
				X[i >> 2] ^= (uint)(*strptr++) << (int)(8 * (i & 3));
			}

			/* append the bit m_n == 1 */
			X[(lswlen >> 2) & 15] ^= 1u << (int)(8 * (lswlen & 3) + 7);

			fixed(uint* pX = &X[0])
			{
				if ((lswlen & 63) > 55)
				{
					/* length goes to next block */
					MDCompress(pdwMDBuf, pX);
					Array.Clear(X, 0, 16);
				}

				/* append length in bits */
				X[14] = lswlen << 3;
				X[15] = (lswlen >> 29) | (mswlen << 3);
				MDCompress(pdwMDBuf, pX);
			}
		}
	}
}
