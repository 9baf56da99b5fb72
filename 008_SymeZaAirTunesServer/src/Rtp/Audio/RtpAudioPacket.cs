/*
 * Holds one received RTP audio packet: the sequence number from the parsed header, the 32-bit
 * timestamp at bytes 4 to 7, and the payload after byte 12. Decryption and ALAC decoding wait
 * until DecodedAudioData is called with the session key and IV.
 */
using System;

namespace SymeZa.AirTunes.Server.Rtp.Audio
{
	internal class RtpAudioPacket
	{
		UInt16 mSeqNum;
		UInt32 mTimestamp;
		byte[] mAudioData;
		Decoder mDecoder = null;
		
		readonly byte[] kAESKeyData = new byte[] 
			{ 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
			  0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 } ;
		readonly byte[] kAESIVData = new byte[] 
			{ 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
			  0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

		private RtpAudioPacket(RtpHeader header, byte[] packetData, Decoder decoder)
		{
			mSeqNum = header.SequenceNumber;
			mDecoder = decoder;

			// Byte order is adjusted in place in packetData before BitConverter reads the
			// timestamp at offset 4, so the caller's buffer is changed.
			Endian.LEArray(packetData, 4, 4);
			mTimestamp = BitConverter.ToUInt32(packetData, 4);
			Endian.LEArray(packetData, 8, 4);
			/* Ignore SSRC because we don't use it */
			BitConverter.ToUInt32(packetData, 8);

			mAudioData = new byte[packetData.Length - 12];
			Array.Copy(packetData, 12, mAudioData, 0, mAudioData.Length);
		}

		public static RtpAudioPacket PacketFromData(RtpHeader header, byte[] data, Decoder decoder)
		{
			// Below the 12-byte fixed header there is no timestamp, so null is returned; exactly
			// 12 bytes gives an empty payload.
			if (data.Length < 12)
			{
				return null;
			}

			return new RtpAudioPacket(header, data, decoder);
		}

		public UInt16 SequenceNumber
		{
			get { return mSeqNum; }
		}

		public UInt32 Timestamp
		{
			get { return mTimestamp; }
		}
		
		private byte[] DecryptData(byte[] AESKey, byte[] AESIV)
		{
			// Without both a key and an IV, the payload is decoded as it arrived.
			if (AESKey != null && AESIV != null)
			{
				return Decrypter.Decrypt(mAudioData, AESKey, AESIV);
			}
			else
			{
				return mAudioData;
			}			
		}

		public byte[] DecodedAudioData(byte[] AESKey, byte[] AESIV)
		{
			byte[] data = DecryptData(AESKey, AESIV);
			return mDecoder.DecodeData(data);
		}
	}
}
