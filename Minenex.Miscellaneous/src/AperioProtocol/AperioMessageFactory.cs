/*
 * Static builders for the Aperio messages this side sends. Each message builder takes source, then
 * destination, as nullable addresses and unwraps them with .Value, which throws
 * InvalidOperationException for a null address. The addresses then go to the AperioMessage
 * constructor in destination, source order, with the command and a data array laid out for that
 * command. Several layouts start with 12 zero address bytes followed by a door side byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Minenex.Tools.Extensions;
using Minenex.Tools;

namespace Minenex.Miscellaneous.AperioProtocol
{
	public static class AperioMessageFactory
	{
		// Convenience function for debug logging
		public static string FMT(string sMessage)
		{
			// Prefixes the text with "AperioMessageFactory: "; MIFARECredentialWithSectorData
			// passes FMT itself to DebugLog.Warning.
			return string.Format("AperioMessageFactory: {0}", sMessage);
		}

		// slaveReplies is a bit backwards, but that's how it's named in the LN documentation
		public static class SlaveReplies
		{
			/// <summary>
			/// Tamper active is sent as 0x02 and inactive as 0x01.
			/// </summary>
			public static AperioMessage GetTamperMessage(TAperioAddress? eSource, TAperioAddress? eDestination, bool bActive)
			{
				return new AperioMessage(eDestination.Value, eSource.Value, TAperioMessageType.TamperState, new[] { (byte)(bActive ? 0x02 : 0x01) });
			}

			/// <summary>
			/// Here the mapping is the other way round: active is 0x01 and inactive 0x02, the same
			/// as in the bool overload of GetLockState.
			/// </summary>
			public static AperioMessage GetDoorState(TAperioAddress? eSource, TAperioAddress? eDestination, bool bActive)
			{
				return new AperioMessage(eDestination.Value, eSource.Value, TAperioMessageType.DoorState, new[] { bActive ? (byte)0x01 : (byte)0x02 });
			}

			public static AperioMessage GetDoorState(TAperioAddress? eSource, TAperioAddress? eDestination, TAperioDoorState eState)
			{
				return new AperioMessage(eDestination.Value, eSource.Value, TAperioMessageType.DoorState, new[] { (byte)eState });
			}

			public static AperioMessage GetLockState(TAperioAddress? eSource, TAperioAddress? eDestination, bool bActive)
			{
				return new AperioMessage(eDestination.Value, eSource.Value, TAperioMessageType.LockState, new[] { bActive ? (byte)0x01 : (byte)0x02 });
			}

			public static AperioMessage GetLockState(TAperioAddress? eSource, TAperioAddress? eDestination, TAperioLockState eState)
			{
				return new AperioMessage(eDestination.Value, eSource.Value, TAperioMessageType.LockState, new[] { (byte)eState });
			}

			/// <summary>
			/// Data is 12 zero bytes, a fixed 0x01, then 0x02 for active or 0x01 for inactive, 14
			/// bytes in all, so Encode writes a length byte of 15.
			/// </summary>
			public static AperioMessage GetEgressButtonState(TAperioAddress? eSource, TAperioAddress? eDestination, bool bActive)
			{
				List<byte> msg = new List<byte>();

				for (int i = 0; i < 12; i++)
				{
					msg.Add((byte)0); // 12 Address bytes
				}

				msg.Add((byte)0x1);
				msg.Add((byte)(bActive ? 0x02 : 0x01));

				return new AperioMessage(eDestination.Value, eSource.Value, TAperioMessageType.Activator, msg.ToArray());
			}

			public static AperioMessage GetHandleInsideState(TAperioAddress? eSource, TAperioAddress? eDestination, bool bActive)
			{
				return GetHandleState(eSource, eDestination, TAperioDoorSide.Inside, bActive);
			}

			public static AperioMessage GetHandleOutsideState(TAperioAddress? eSource, TAperioAddress? eDestination, bool bActive)
			{
				return GetHandleState(eSource, eDestination, TAperioDoorSide.Outside, bActive);
			}

			/// <summary>
			/// Same layout as the activator message, with the door side in place of the fixed 0x01;
			/// the inside and outside variants only choose the side.
			/// </summary>
			public static AperioMessage GetHandleState(TAperioAddress? eSource, TAperioAddress? eDestination, TAperioDoorSide eDoorSide, bool bValue)
			{
				List<byte> msg = new List<byte>();

				for (int i = 0; i < 12; i++)
				{
					msg.Add((byte)0); // 12 Address bytes
				}

				msg.Add((byte)eDoorSide);
				msg.Add((byte)(bValue ? 0x02 : 0x01));

				return new AperioMessage(eDestination.Value, eSource.Value, TAperioMessageType.HandleStateForDevice, msg.ToArray());
			}

			/// <summary>
			/// Data is the command being answered, followed by the result code.
			/// </summary>
			public static AperioMessage Result(TAperioAddress? eSource, TAperioAddress? eDestination, TAperioMessageType eResponseTo, TAperioResult eResult)
			{
				return new AperioMessage(eDestination.Value, eSource.Value, TAperioMessageType.Result, new[] { (byte)eResponseTo, (byte)eResult });
			}


			/// <summary>
			/// After 12 zero bytes and the door side, each block is written as its type in two
			/// bytes (high byte first), NumberOfBytes in two bytes (high byte first), NumberOfBits
			/// cast to one byte, then Data as is. A block with type 0x0102, 4 bytes and 32 bits
			/// starts 01 02 00 04 20.
			/// </summary>
			public static AperioMessage Credential(TAperioAddress? eSource, TAperioAddress? eDestination, TAperioDoorSide eDoorSide, params CredentialBlock[] pBlocks)
			{
				List<byte> bytes = new List<byte>();

				for (int i = 0; i < 12; i++)
				{
					bytes.Add((byte)0); // 12 Address bytes
				}

				bytes.Add((byte)eDoorSide);

				foreach (var block in pBlocks)
				{
					bytes.Add((byte)(((int)block.Type & 0xFF00) >> 8));
					bytes.Add((byte)((int)block.Type & 0x00FF));
					bytes.Add((byte)((block.NumberOfBytes & 0xFF00) >> 8));
					bytes.Add((byte)(block.NumberOfBytes & 0x00FF));
					bytes.Add((byte)block.NumberOfBits);

					bytes.AddRange(block.Data);
				}

				return new AperioMessage(eDestination.Value, eSource.Value, TAperioMessageType.Credential, bytes.ToArray());
			}

			/// <param name="bReverseUID">
			///  Byte order needs to be reversed for
			///   DESfire based cards (first byte = LSB).
			///  </param>
			public static AperioMessage MIFARECredential(TAperioAddress? eSource, TAperioAddress? eDestination, int iDataBits, byte[] pData, bool bReverseUID = false)
			{
				List<byte> pBytes = new List<byte>();

				// The checked cast throws OverflowException when iDataBits is outside 0 to 255; a
				// null pData leaves the bits byte as the only data.
				pBytes.Add(checked((byte)iDataBits));

				if (pData != null)
				{
					if (bReverseUID)
					{
						foreach (var iByte in pData.Reverse())
							pBytes.Add(iByte);
					}
					else
					{
						pBytes.AddRange(pData);
					}
				}

				return new AperioMessage(eDestination.Value, eSource.Value, TAperioMessageType.MIFARECredential, pBytes.ToArray());
			}

			/// <summary>
			/// Layout is card type, UID length, a 7-byte UID field, two zero bytes, sector data
			/// length, then the sector data. A UID over 7 bytes is trimmed to 7. Reversed UIDs sit
			/// right-aligned after the zero padding and others sit left-aligned: UID AA BB CC gives
			/// 03 00 00 00 00 CC BB AA reversed and 03 AA BB CC 00 00 00 00 otherwise. A null UID
			/// writes length 0 and 7 zeros, and sector data over 255 bytes throws
			/// OverflowException.
			/// </summary>
			public static AperioMessage MIFARECredentialWithSectorData(TAperioAddress? eSource, TAperioAddress? eDestination, TAperioDoorSide eDoorSide, TAperioCardType eCardType, byte[] pUID, byte[] pSectorData, bool bReverseUID = false)
			{
				List<byte> bytes = new List<byte>();

				bytes.Add((byte)eCardType);

				if (pUID != null)
				{
					if (pUID.Length > 7)
					{
						DebugLog.Warning(AperioMessageFactory.FMT, "Card UID data too long, only 7 bytes allowed. Data is trimmed: {0}", pUID.ToHexString(" ", true));
						pUID = pUID.Slice(0, 7);
					}

					int iPad = 7 - pUID.Length;

					bytes.Add(checked((byte)pUID.Length));

					if (bReverseUID)
					{
						for (int i = 0; i < iPad; i++)
							bytes.Add(0);

						foreach (var iByte in pUID.Reverse())
							bytes.Add(iByte);
					}
					else
					{
						bytes.AddRange(pUID);

						for (int i = 0; i < iPad; i++)
							bytes.Add(0);
					}
				}
				else
				{
					bytes.Add(0);
					bytes.AddRange(new byte[7]);
				}

				bytes.Add(0);
				bytes.Add(0);

				if (pSectorData != null)
				{
					bytes.Add(checked((byte)pSectorData.Length));

					foreach (var iByte in pSectorData)
						bytes.Add(iByte);
				}
				else
				{
					bytes.Add(0);
				}

				return new AperioMessage(eDestination.Value, eSource.Value, TAperioMessageType.MIFARECredentialWithSectorData, bytes.ToArray());
			}

			/// <summary>
			/// Data is the local time from DateTime.Now as year minus 2000, month, day, hour,
			/// minute and second, then the event code, then both index bytes. The event code is
			/// iIndex0 cast to TAperioEvent and back, so iIndex0 appears twice.
			/// </summary>
			public static AperioMessage GetEvent(TAperioAddress? eSource, TAperioAddress? eDestination, byte iIndex0, byte iIndex1)
			{
				TAperioEvent eEvent = (TAperioEvent)iIndex0;

				List<byte> bytes = new List<byte>();

				bytes.Add((byte)(DateTime.Now.Year - 2000));
				bytes.Add((byte)DateTime.Now.Month);
				bytes.Add((byte)DateTime.Now.Day);
				bytes.Add((byte)DateTime.Now.Hour);
				bytes.Add((byte)DateTime.Now.Minute);
				bytes.Add((byte)DateTime.Now.Second);

				bytes.Add((byte)eEvent);

				byte[] pAperioDataIndex = new byte[] { iIndex0, iIndex1 };

				bytes.Add(pAperioDataIndex[0]);
				bytes.Add(pAperioDataIndex[1]);

				return new AperioMessage(eDestination.Value, eSource.Value, TAperioMessageType.Event, bytes.ToArray());
			}

			/// <summary>
			/// Returns null instead of a message for an empty key array. The layout is 12 zero
			/// bytes, the door side, the key count and one byte per key.
			/// </summary>
			public static AperioMessage Keypad(TAperioAddress? eSource, TAperioAddress? eDestination, TAperioDoorSide eDoorSide, byte[] pKeys)
			{
				if (pKeys.Length == 0)
					return null;

				List<byte> bytes = new List<byte>();

				for (int i = 0; i < 12; i++)
				{
					bytes.Add((byte)0); // 12 Address bytes
				}

				bytes.Add((byte)eDoorSide);
				bytes.Add((byte)pKeys.Length);

				foreach (var key in pKeys)
				{
					bytes.Add(key); // Add each pressed key (Digit and Function)
				}

				return new AperioMessage(eDestination.Value, eSource.Value, TAperioMessageType.Keypad, bytes.ToArray());
			}

			/// <summary>
			/// Same layout as Keypad above; only the command type differs.
			/// </summary>
			public static class Deprecated
			{
				public static AperioMessage Keypad(TAperioAddress? eSource, TAperioAddress? eDestination, TAperioDoorSide eDoorSide, byte[] pKeys)
				{
					if (pKeys.Length == 0)
						return null;

					List<byte> bytes = new List<byte>();

					for (int i = 0; i < 12; i++)
					{
						bytes.Add((byte)0); // 12 Address bytes
					}

					bytes.Add((byte)eDoorSide);
					bytes.Add((byte)pKeys.Length);

					foreach (var key in pKeys)
					{
						bytes.Add(key); // Add each pressed key (Digit and Function)
					}

					return new AperioMessage(eDestination.Value, eSource.Value, TAperioMessageType.Deprecated_Keypad, bytes.ToArray());
				}
			}
		}

		public static class Common
		{
			/// <summary>
			/// Poll has null data; Encode writes a zero length byte for it and never reads the
			/// data.
			/// </summary>
			public static AperioMessage Poll(TAperioAddress? eSource, TAperioAddress? eDestination)
			{
				return new AperioMessage(eDestination.Value, eSource.Value, TAperioMessageType.Poll, null);
			}
		}
	}
}
