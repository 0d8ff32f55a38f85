/*
 * Builds and parses CIP logical request paths held as strings of packed bytes, using Serialize's
 * pack and unpack helpers. RequestPath appends a segment header byte, then a zero pad byte for the
 * 16- and 32-bit forms, then the value, choosing the smallest width that fits. RequestPathParser
 * reads the same layout back: it checks the leading word count and sorts each value into a list by
 * its segment kind. The header byte carries logical type 1 in its top three bits, the segment kind
 * in bits 2 to 4 and the value width in bits 0 to 1.
 */
using System.Collections.Generic;

namespace LibEtherNetIPV2
{
	#region Path parser
	public class RequestPathParser
	{
		/// <summary>
		/// Values are appended in path order, and Parse never clears these lists. A reused parser
		/// therefore accumulates results from every call, including values read before a failed
		/// parse.
		/// </summary>
		public List<uint> classIds = new List<uint>();
		public List<uint> instanceIds = new List<uint>();
		public List<uint> memberIds = new List<uint>();
		public List<uint> connectionPoints = new List<uint>();
		public List<uint> attributeIds = new List<uint>();

		/// <summary>
		/// The format bits set the width of the value read. Format 0 reads one byte. Formats 1 and
		/// 2 first consume a pad byte and then read a 16- or 32-bit value. Format 3 returns false
		/// with value 0.
		/// </summary>
		private bool ParseLogicalValue(ref string sPath, uint logical_format, out uint value)
		{
			byte c;

			switch(logical_format)
			{
				// 8 Bit
				case 0:
					value = Serialize.unpack_usint(ref sPath);
					break;

				// 16 Bit
				case 1:
					c = Serialize.unpack_usint(ref sPath);
					value = Serialize.unpack_uint(ref sPath);
					break;

				// 32 Bit
				case 2:
					c = Serialize.unpack_usint(ref sPath);
					value = Serialize.unpack_udint(ref sPath);
					break;

				default:
					value = 0;
					return false;
			}

			return true;
		}

		public bool Parse(string sPath)
		{
			// The leading byte counts 16-bit words, so the rest of the string must hold exactly
			// twice as many characters. For example, a length of 3 needs 6 remaining characters.
			byte path_length = Serialize.unpack_usint(ref sPath);

			if((path_length * 2) != sPath.Length)
			{
				return false;
			}

			// The loop ends only when the unpack calls have consumed every character, and each
			// pass takes one whole segment.
			while(sPath != string.Empty)
			{
				byte type_and_format = Serialize.unpack_usint(ref sPath);

				// Example: header 0x25 gives type (0x25 & 0xE0) >> 5 = 1, kind (0x25 & 0x1C) >> 2
				// = 1 (instance) and format 0x25 & 0x03 = 1 (16-bit). Any segment whose type is
				// not 1 ends the parse with false.
				int logical_type = ((type_and_format & 0xE0) >> 5);
				if(logical_type != 0x01)
				{
					return false;
				}

				uint logical_format = (uint)(type_and_format & 0x03);
				uint logical_type_id = (uint)(type_and_format & 0x1C) >> 2;

				uint logical_value;

				switch(logical_type_id)
				{
					// Class Id
					case 0x00:
						if(!ParseLogicalValue(ref sPath, logical_format, out logical_value))
						{
							return false;
						}
						classIds.Add(logical_value);
						break;

					// Instance Id
					case 0x01:
						if(!ParseLogicalValue(ref sPath, logical_format, out logical_value))
						{
							return false;
						}
						instanceIds.Add(logical_value);
						break;

					// Member Id
					case 0x02:
						if(!ParseLogicalValue(ref sPath, logical_format, out logical_value))
						{
							return false;
						}
						memberIds.Add(logical_value);
						break;

					// Connection Point
					case 0x03:
						if(!ParseLogicalValue(ref sPath, logical_format, out logical_value))
						{
							return false;
						}
						connectionPoints.Add(logical_value);
						break;

					// Attribute Id
					case 0x04:
						if(!ParseLogicalValue(ref sPath, logical_format, out logical_value))
						{
							return false;
						}
						attributeIds.Add(logical_value);
						break;

					// Kinds 5 to 7 return false here, including kind 5 from the 0x14 header that
					// addElectronicKeySegment writes.
					default:
						return false;
				}
			}

			return true;
		}
	}
	#endregion


	#region Path Builder
	public class RequestPath
	{
		/// <summary>
		/// Packed path that the add methods append to. Halving its character count gives the word
		/// count returned by getRequestPathLength.
		/// </summary>
		public string cip_request_path = "";

		/// <summary>
		/// ORs the caller's kind and format bits into 0x20, the logical segment type, so callers
		/// pass only the low five bits. For example, 0x11 becomes 0x31, a 16-bit attribute header.
		/// </summary>
		public void addLogicalSegment(byte type_and_format)
		{
			byte seg = 0x20;
			seg |= type_and_format;
			cip_request_path += Serialize.pack_usint(seg);
		}

		public void addClassIdSegment8Bit() { addLogicalSegment(0x00); }
		/// <summary>
		/// Each 16- and 32-bit header method writes a zero pad byte after the header. The caller
		/// must then append the value with the matching addLogicalValue method.
		/// </summary>
		public void addClassIdSegment16Bit()
		{
			addLogicalSegment(0x01);
			cip_request_path += Serialize.pack_usint(0);
		}
		public void addClassIdSegment32Bit()
		{
			addLogicalSegment(0x02);
			cip_request_path += Serialize.pack_usint(0);
		}
		public void addInstanceIdSegment8Bit() { addLogicalSegment(0x04); }
		public void addInstanceIdSegment16Bit()
		{
			addLogicalSegment(0x05);
			cip_request_path += Serialize.pack_usint(0);
		}
		public void addInstanceIdSegment32Bit()
		{
			addLogicalSegment(0x06);
			cip_request_path += Serialize.pack_usint(0);
		}
		public void addMemberIdSegment8Bit() { addLogicalSegment(0x08); }
		public void addMemberIdSegment16Bit()
		{
			addLogicalSegment(0x09);
			cip_request_path += Serialize.pack_usint(0);
		}
		public void addMemberIdSegment32Bit()
		{
			addLogicalSegment(0x0A);
			cip_request_path += Serialize.pack_usint(0);
		}
		public void addConnectionPointSegment8Bit() { addLogicalSegment(0x0C); }
		public void addConnectionPointSegment16Bit()
		{
			addLogicalSegment(0x0D);
			cip_request_path += Serialize.pack_usint(0);
		}
		public void addConnectionPointSegment32Bit()
		{
			addLogicalSegment(0x0E);
			cip_request_path += Serialize.pack_usint(0);
		}
		public void addAttributeIdSegment8Bit() { addLogicalSegment(0x10); }
		public void addAttributeIdSegment16Bit()
		{
			addLogicalSegment(0x11);
			cip_request_path += Serialize.pack_usint(0);
		}
		public void addAttributeIdSegment32Bit()
		{
			addLogicalSegment(0x12);
			cip_request_path += Serialize.pack_usint(0);
		}
		/// <summary>
		/// Writes header 0x34, then the format byte, then the caller's data unchanged, with no pad
		/// byte.
		/// </summary>
		public void addElectronicKeySegment(byte format, string data)
		{
			addLogicalSegment(0x14);
			cip_request_path += Serialize.pack_usint(format);
			cip_request_path += data;
		}

		public void addLogicalValue8Bit(byte value)
		{
			cip_request_path += Serialize.pack_usint(value);
		}

		public void addLogicalValue16Bit(ushort value)
		{
			cip_request_path += Serialize.pack_uint(value);
		}

		public void addLogicalValue32Bit(uint value)
		{
			cip_request_path += Serialize.pack_udint(value);
		}

		/// <summary>
		/// Picks the narrowest encoding: 0x12 uses the 8-bit header and one value byte, 0x1234 uses
		/// the 16-bit header, a pad byte and a 16-bit value, and 0x12345 uses the 32-bit form.
		/// addInstanceId, addMemberId, addConnectionPoint and addAttributeId follow the same
		/// pattern with their own headers.
		/// </summary>
		public void addClassId(uint classId)
		{
			if(classId <= 0xFF)
			{
				addClassIdSegment8Bit();
				addLogicalValue8Bit((byte)classId);
			}
			else if(classId <= 0xFFFF)
			{
				addClassIdSegment16Bit();
				addLogicalValue16Bit((ushort)classId);
			}
			else
			{
				addClassIdSegment32Bit();
				addLogicalValue32Bit(classId);
			}
		}

		public void addInstanceId(uint instanceId)
		{
			if(instanceId <= 0xFF)
			{
				addInstanceIdSegment8Bit();
				addLogicalValue8Bit((byte)instanceId);
			}
			else if(instanceId <= 0xFFFF)
			{
				addInstanceIdSegment16Bit();
				addLogicalValue16Bit((ushort)instanceId);
			}
			else
			{
				addInstanceIdSegment32Bit();
				addLogicalValue32Bit(instanceId);
			}
		}

		public void addMemberId(uint memberId)
		{
			if(memberId <= 0xFF)
			{
				addMemberIdSegment8Bit();
				addLogicalValue8Bit((byte)memberId);
			}
			else if(memberId <= 0xFFFF)
			{
				addMemberIdSegment16Bit();
				addLogicalValue16Bit((ushort)memberId);
			}
			else
			{
				addMemberIdSegment32Bit();
				addLogicalValue32Bit(memberId);
			}
		}

		public void addConnectionPoint(uint connectionPoint)
		{
			if(connectionPoint <= 0xFF)
			{
				addConnectionPointSegment8Bit();
				addLogicalValue8Bit((byte)connectionPoint);
			}
			else if(connectionPoint <= 0xFFFF)
			{
				addConnectionPointSegment16Bit();
				addLogicalValue16Bit((ushort)connectionPoint);
			}
			else
			{
				addConnectionPointSegment32Bit();
				addLogicalValue32Bit(connectionPoint);
			}
		}

		public void addAttributeId(uint attributeId)
		{
			if(attributeId <= 0xFF)
			{
				addAttributeIdSegment8Bit();
				addLogicalValue8Bit((byte)attributeId);
			}
			else if(attributeId <= 0xFFFF)
			{
				addAttributeIdSegment16Bit();
				addLogicalValue16Bit((ushort)attributeId);
			}
			else
			{
				addAttributeIdSegment32Bit();
				addLogicalValue32Bit(attributeId);
			}
		}

		/// <summary>
		/// Returns the path length in 16-bit words, the unit Parse checks in its leading byte. An
		/// odd character count is rounded down by the integer division.
		/// </summary>
		public byte getRequestPathLength()
		{
			return (byte)(cip_request_path.Length / 2);
		}

		public string getRequestPath()
		{
			return cip_request_path;
		}

		/// <summary>
		/// Empties the path, so the next add starts a new path from nothing.
		/// </summary>
		public void clearRequestPath()
		{
			cip_request_path = "";
		}
	}
	#endregion
}
