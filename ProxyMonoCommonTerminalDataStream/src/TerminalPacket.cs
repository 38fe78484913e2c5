/*
 * Serializes and parses framed terminal packets. Each packet starts with a 5-byte header: a
 * one-byte type code followed by a 4-byte payload length, then the payload. Four packet classes
 * share a base that records the type code. Each class pairs a Serialize method, which writes the
 * header and payload, with a static Deserialize method that reads only the payload. Callers must
 * therefore read the header themselves, choose the class from the type byte and pass the offset
 * and length just past the header. Integers are written and read with BitConverter, so they use
 * the platform's byte order.
 */
using System;
using System.Text;

namespace Proxy.Mono.Common.TerminalDataStream
{
	public static class TerminalPacketDefs
	{
		/// <summary>
		/// One type byte at index 0 plus a 4-byte payload length at indices 1 to 4.
		/// </summary>
		public static int HeaderSize = 5;

		/// <summary>
		/// Codes written into the header's first byte; None has no packet class here.
		/// </summary>
		public enum TerminalPacketType
		{
			None = 0,
			TerminalDataText = 0x32,
			TerminalConfiguration = 0x33,
			TerminalError = 0x34,
			TerminalReset = 0x35
		}
	}

	public class TerminalPacket
	{
		protected TerminalPacket(int msgType)
		{
			msg_type = msgType;
		}

		public int msg_type { get; protected set; }
	}

	public class TerminalPacketDataText : TerminalPacket
	{
		public TerminalPacketDataText(string terminalDataText)
			: base((int)TerminalPacketDefs.TerminalPacketType.TerminalDataText)
		{
			terminal_data_text = terminalDataText;
		}

		public string terminal_data_text { get; private set; }

		public byte[] Serialize()
		{
			// The length field counts UTF-8 bytes, not characters: "hi" gives a 2-byte payload and
			// a 7-byte buffer, while "é" alone takes 2 bytes.
			var textBytes = Encoding.UTF8.GetBytes(terminal_data_text);

			var buffer = new byte[TerminalPacketDefs.HeaderSize + textBytes.Length];
			buffer[0] = (byte)TerminalPacketDefs.TerminalPacketType.TerminalDataText;
			Array.Copy(BitConverter.GetBytes(textBytes.Length), 0, buffer, 1, 4);
			Array.Copy(textBytes, 0, buffer, TerminalPacketDefs.HeaderSize, textBytes.Length);

			return buffer;
		}

		/// <summary>
		/// Decodes all length bytes from offset as UTF-8; a length of zero yields an empty string.
		/// </summary>
		public static TerminalPacketDataText Deserialize(byte[] buffer, int offset, int length)
		{
			var text = Encoding.UTF8.GetString(buffer, offset, length);

			return new TerminalPacketDataText(text);
		}

	}
	public class TerminalPacketConfiguration : TerminalPacket
	{
		public TerminalPacketConfiguration(int _width, int _height)
			: base((int)TerminalPacketDefs.TerminalPacketType.TerminalConfiguration)
		{
			width = _width;
			height = _height;
		}

		public byte[] Serialize()
		{
			// The payload is a fixed 8 bytes, with width at index 5 and height at index 9, for a
			// 13-byte packet.
			var buffer = new byte[TerminalPacketDefs.HeaderSize + 8];
			buffer[0] = (byte)TerminalPacketDefs.TerminalPacketType.TerminalConfiguration;
			Array.Copy(BitConverter.GetBytes(8), 0, buffer, 1, 4);
			Array.Copy(BitConverter.GetBytes(width), 0, buffer, TerminalPacketDefs.HeaderSize + 0 * 4, 4);
			Array.Copy(BitConverter.GetBytes(height), 0, buffer, TerminalPacketDefs.HeaderSize + 1 * 4, 4);

			return buffer;
		}


		public static TerminalPacketConfiguration Deserialize(byte[] buffer, int offset, int length)
		{
			// Only a short payload is rejected; bytes beyond the first 8 are ignored.
			if (length < 8)
			{
				throw new ArgumentException("Invalid length of TerminalConfiguration message");
			}

			int width = BitConverter.ToInt32(buffer, offset);
			int height = BitConverter.ToInt32(buffer, offset + 4);

			return new TerminalPacketConfiguration(width, height);
		}

		public int width { get; private set; }
		public int height { get; private set; }
	}

	public class TerminalPacketError : TerminalPacket
	{
		public TerminalPacketError(int errorCode, string errorText)
			: base((int)TerminalPacketDefs.TerminalPacketType.TerminalError)
		{
			error_code = errorCode;
			error_text = errorText;
		}

		public byte[] Serialize()
		{
			var textBytes = Encoding.UTF8.GetBytes(error_text);

			// The payload holds the error code, then the text's byte count as an unsigned 32-bit
			// value, then the text, so the header length is 8 plus the text bytes.
			var buffer = new byte[TerminalPacketDefs.HeaderSize + 4 + 4 + textBytes.Length];
			buffer[0] = (byte)TerminalPacketDefs.TerminalPacketType.TerminalError;
			Array.Copy(BitConverter.GetBytes(8 + textBytes.Length), 0, buffer, 1, 4);
			Array.Copy(BitConverter.GetBytes(error_code), 0, buffer, TerminalPacketDefs.HeaderSize + 0, 4);
			Array.Copy(BitConverter.GetBytes((UInt32)textBytes.Length), 0, buffer, TerminalPacketDefs.HeaderSize + 4, 4);
			Array.Copy(textBytes, 0, buffer, TerminalPacketDefs.HeaderSize + 8, textBytes.Length);

			return buffer;
		}


		public static TerminalPacketError Deserialize(byte[] buffer, int offset, int length)
		{
			// Guarantees the two fixed 4-byte fields can be read before the text length is
			// trusted.
			if (length < 8)
			{
				throw new ArgumentException("Invalid length of TerminalError message");
			}

			int errCode = BitConverter.ToInt32(buffer, offset);
			UInt32 textLen = BitConverter.ToUInt32(buffer, offset + 4);

			// Widening to long keeps 8 + textLen from overflowing when textLen is near
			// UInt32.MaxValue; for example, textLen 5 requires a length of at least 13.
			if (length < 8 + (long)textLen)
			{
				throw new ArgumentException("Invalid length of TerminalError message");
			}

			string text = Encoding.UTF8.GetString(buffer, offset + 8, (int)textLen);

			return new TerminalPacketError(errCode, text);
		}

		public int error_code { get; private set; }
		public string error_text { get; private set; }
	}

	public class TerminalPacketReset : TerminalPacket
	{
		public TerminalPacketReset()
			: base((int)TerminalPacketDefs.TerminalPacketType.TerminalReset)
		{
		}

		public byte[] Serialize()
		{
			// A reset has no payload, so the packet is just the header with a length of 0.
			var buffer = new byte[TerminalPacketDefs.HeaderSize];
			buffer[0] = (byte)TerminalPacketDefs.TerminalPacketType.TerminalReset;
			Array.Copy(BitConverter.GetBytes(0), 0, buffer, 1, 4);

			return buffer;
		}


		public static TerminalPacketReset Deserialize(byte[] buffer, int offset, int length)
		{
			// Any nonzero payload length is rejected, matching what Serialize writes.
			if (length != 0)
			{
				throw new ArgumentException("Invalid length of TerminalReset message");
			}

			return new TerminalPacketReset();
		}
	}
}
