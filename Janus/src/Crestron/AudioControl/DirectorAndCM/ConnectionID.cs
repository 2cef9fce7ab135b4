/*
 * Packs audio input and output endpoints into 16-bit IDs and converts between those IDs and short
 * text names. Within an ID the low four bits hold a zero-based channel index, bit 0x10 marks
 * stereo, bits 0x60 give the type, bit 0x80 marks the ID as valid and the high byte carries a
 * Dante device number. InputIDToName and NameToInputID map inputs both ways, and OutputIDToName
 * and NameToOutputID do the same for outputs. Most parser branches build their result through the
 * Construct methods, which return 0 when any part is out of range. The remaining helpers test or
 * extract single fields of an ID.
 */
using System;
using System.Text.RegularExpressions;

namespace Janus.Crestron.AudioControl.DirectorAndCM
{
	/// <summary>
	/// All members are static; 0 never has the valid bit, so every parser uses 0 as its failure
	/// result.
	/// </summary>
	public sealed class ConnectionID
	{
		public const ushort MASK_ID     = 0x000F;
		public const ushort MASK_STEREO = 0x0010;

		// Input Types
		public const ushort MASK_TYPE   = 0x0060;
		public const ushort TYPE_ANALOG = 0x0000;
		public const ushort TYPE_DIGITAL = 0x0020;
		public const ushort TYPE_LOCAL  = 0x0040;
		/// <summary>
		/// TYPE_GROUP equals TYPE_LOCAL, so the type bits alone cannot tell them apart: input code
		/// reads 0x40 as local, output code reads it as group.
		/// </summary>
		public const ushort TYPE_GROUP  = 0x0040;
		public const ushort TYPE_DANTE  = 0x0060;

		public const ushort MASK_VALID  = 0x0080;
		/// <summary>
		/// Selects the Dante device byte, which NonDanteID clears.
		/// </summary>
		public const ushort MASK_DANTE  = 0xFF00;

		/// <summary>
		/// Splits a name into leading capitals, a run of lowercase letters or digits, optional
		/// further capitals and optional digits, so "V12CM4" gives "V", "12", "CM", "4" and "NX3"
		/// gives "NX", "3". The match is not anchored, so it starts at the first run of capitals
		/// anywhere in the string.
		/// </summary>
		private static readonly Regex SOURCE_NAME = new Regex("([A-Z]+)([a-z0-9]*)([A-Z]+)?([0-9]+)?",RegexOptions.Compiled|RegexOptions.CultureInvariant);

		public static string InputIDToName(ushort inputID)
		{
			string inputName = null;

			// IDs without the valid bit, including 0, give null.
			if((inputID & MASK_VALID) != 0)
			{
				int type = inputID & MASK_TYPE;
				int index = inputID & MASK_ID;
				int danteID = (inputID >> 8);
            
				switch(type)
				{
				case TYPE_ANALOG:
					if((inputID & MASK_STEREO) != 0)
					{
						// Analog names are one-based: 0x0093 (valid, stereo, analog, index 3)
						// gives "MX4", and 0x0083 gives "NX4".
						inputName = "MX" + (index+1);
					}
					else
					{
						inputName = "NX" + (index+1);
					}
				break;
				case TYPE_DIGITAL: // Talvitra Inputs
					if((inputID & MASK_STEREO) != 0)
					{
						// Digital stereo takes a letter from index 0 = 'a' and mono takes a
						// one-based number, so index 2 gives "DXc" or "DX3".
						inputName = "DX" + (char)(index+'a');
					}
					else
					{
						inputName = "DX" + (index+1);
					}
				break;
				case TYPE_LOCAL: // Talvitra Inputs
					// Index 0 is the single local input, and higher indexes are lettered from 1 =
					// 'a', so 0x00D2 gives "BXb".
					if((inputID & MASK_ID) == 0)
					{
						inputName = "LX";
					}
					else
					{
						inputName = "BX" + (char)(index+'a'-1);
					}
				break;
				case TYPE_DANTE:
					// Dante IDs are clamped to range 0-255
					if ((inputID & MASK_STEREO) != 0)
					{
						// The device number comes from the high byte, so 0x0CF1 gives "V12CS2".
						inputName = "V" + danteID + "CS" + (index+1);
					}
					else
					{
						inputName = "V" + danteID + "CM" + (index+1);
					}
				break;
				}
			}

			return inputName;
		}

		public static ushort NameToInputID(string inputName)
		{
			// A null name is matched as an empty string, which fails and returns 0.
			Match match = SOURCE_NAME.Match(inputName == null ? "" : inputName);
			ushort inputID = 0;

			if(match.Success)
			{
				// A parse error, an empty number group or reading the first character of an empty
				// group throws here, and the catch turns it into 0.
				try
				{
					switch(match.Groups[1].Value)
					{
						// The one-based number becomes zero-based. "NX3" gives 0x0082, while "NX0"
						// wraps to 0xFFFF, which ConstructInputID rejects as above 15.
						case "NX" : inputID = ConstructInputID(0, false, TYPE_ANALOG, (ushort)(ushort.Parse(match.Groups[2].Value) - 1));
							break;
						case "MX" : inputID = ConstructInputID(0, true, TYPE_ANALOG, (ushort)(ushort.Parse(match.Groups[2].Value) - 1));
							break;
						case "DX" : // Talvitra Inputs
							// The first character after "DX" picks a mono number from 1 to 16 or a
							// stereo letter from 'a' to 'p'. "DX16" gives 0x00AF and "DXb" gives
							// 0x00B1.
							if(Char.IsDigit(match.Groups[2].Value[0]))
							{
								inputID = ushort.Parse(match.Groups[2].Value);

								if(inputID <= 0 || inputID > 16)
								{
									inputID = 0;
								}
								else
								{
									inputID = (ushort)(MASK_VALID|TYPE_DIGITAL|(inputID-1));
								}
							}
							else
							{
								// convert to zero based
								inputID = (ushort)(match.Groups[2].Value[0]-'a');

								if(inputID > 15)
								{
									inputID = 0;
								}
								else
								{
									inputID = (ushort)(MASK_VALID|TYPE_DIGITAL|MASK_STEREO|inputID);
								}
							}
						break;
						case "LX" : // Local Input
							// This is 0x00D0, the same value "BX1" produces, and InputIDToName
							// turns it back into "LX".
							inputID = (ushort)(MASK_VALID|TYPE_LOCAL|MASK_STEREO|0x00);
						break;
						case "BX" : // Talvitra inputs pc/blu
							// Only "1", "2"/"a" and "3"/"b" are recognised; any other suffix
							// leaves the result 0.
							switch(match.Groups[2].Value)
							{
								case "1": inputID = (ushort)(MASK_VALID|TYPE_LOCAL|MASK_STEREO|0x00); break;
								case "2" : case "a" : inputID = (ushort)(MASK_VALID|TYPE_LOCAL|MASK_STEREO|0x01); break;
								case "3" : case "b" : inputID = (ushort)(MASK_VALID|TYPE_LOCAL|MASK_STEREO|0x02); break;
							}
						break;
						case "V" : // Dante
							inputID = ushort.Parse(match.Groups[2].Value);

							if(inputID > DanteDevice.MAX_DANTE_ID)
							{
								inputID = 0;
								break;
							}

							// The third group must be exactly "CM" for mono or "CS" for stereo, so
							// "V12CM4" gives 0x0CE3.
							if(match.Groups[3].Value == "CM")
							{
								inputID = ConstructInputID((byte)inputID, false, TYPE_DANTE, (ushort)(ushort.Parse(match.Groups[4].Value) - 1));
							}
							else if(match.Groups[3].Value == "CS")
							{
								inputID = ConstructInputID((byte)inputID, true, TYPE_DANTE, (ushort)(ushort.Parse(match.Groups[4].Value) - 1));
							}
							else
							{
								inputID = 0;
							}
						break;

					}
				}
				catch(Exception)
				{
					inputID = 0;
				}
			}

			return inputID;
		}

		public static ushort ConstructInputID(byte danteID, bool stereo, ushort type, ushort index)
		{
			// The parts are combined first and the whole value is discarded if the type has bits
			// outside 0x60 or the index needs more than four bits, because either would spill into
			// the neighbouring fields.
			ushort id = (ushort)((danteID<<8) | MASK_VALID | type | index);

			if((type & 0xff9f) != 0 || index > 15)
			{
				id = 0;
			}
			else
			if(stereo)
			{
				id |= MASK_STEREO;
			}

			return id;
		}

		public static string OutputIDToName(ushort outputID)
		{
			string outputName = null;

			if((outputID & MASK_VALID) != 0)
			{
				// Output names carry no stereo marker.
				int type = outputID & MASK_TYPE;

				switch(type)
				{
				case TYPE_GROUP:
					outputName = "GRP" + ((outputID & MASK_ID) + 1);
					break;

				case TYPE_DIGITAL:
					outputName = "DXO" + (char)((outputID & MASK_ID) + 'a');
					break;

				// Analog and Dante outputs both land here, so their names lose the type and device
				// and parse back as analog.
				default:
					outputName = "Z" + ((outputID & MASK_ID) + 1);
					break;
				}
			}

			return outputName;
		}

		public static ushort NameToOutputID(string outputName)
		{
			// Names parsed without a device number get device 0 in the high byte.
			return NameToOutputID(outputName, 0);
		}

		public static ushort NameToOutputID(string outputName, byte danteID)
		{
			ushort outputID = 0;

			if(outputName != null)
			{
				try
				{
					// Every output is built as stereo, so "Z3" gives 0x0092 and "GRP1" gives
					// 0x00D0 with device 0.
					if(outputName.StartsWith("GRP"))
					{
						outputID = ConstructOutputID(danteID, true, TYPE_GROUP, (ushort)(int.Parse(outputName.Substring(3)) - 1));
					}
					else if(outputName.StartsWith("DXO")) // Talvitra
					{
						// A bare "DXO" throws when the fourth character is read, so the result is
						// 0.
						outputID = ConstructOutputID(danteID, true, TYPE_DIGITAL, (ushort)(outputName[3] - 'a'));
					}
					else if(outputName.StartsWith("Z"))
					{
						outputID = ConstructOutputID(danteID, true, TYPE_ANALOG, (ushort)(int.Parse(outputName.Substring(1)) - 1));
					}
				}
				catch(Exception)
				{
					outputID = 0;
				}
			}

			return outputID;
		}

		/// <summary>
		/// Uses the same packing and the same range checks as ConstructInputID.
		/// </summary>
		public static ushort ConstructOutputID(byte danteID, bool stereo, ushort type, ushort index)
		{
			ushort id = (ushort)((danteID<<8) | MASK_VALID | type | index);

			if((type & 0xff9f) != 0 || index > 15)
			{
				id = 0;
			}
			else if(stereo)
			{
				id |= MASK_STEREO;
			}

			return id;
		}

		public static bool IsValidID(ushort id)
		{
			return ((id & MASK_VALID) != 0);
		}

		public static bool IsStereoID(ushort id)
		{
			return ((id & MASK_STEREO) != 0);
		}

		public static ushort IDType(ushort id)
		{
			return (ushort)((id & MASK_TYPE));
		}

		public static bool IsAnalogID(ushort id)
		{
			return (id & MASK_TYPE) == TYPE_ANALOG;
		}

		public static bool IsDigitalID(ushort id)
		{
			return (id & MASK_TYPE) == TYPE_DIGITAL;
		}

		public static bool IsLocalID(ushort id)
		{
			// Gives the same answer as IsGroupID because the two type values are equal.
			return (id & MASK_TYPE) == TYPE_LOCAL;
		}

		public static bool IsGroupID(ushort id)
		{
			return (id & MASK_TYPE) == TYPE_GROUP;
		}

		public static bool IsDanteID(ushort id)
		{
			return (id & MASK_TYPE) == TYPE_DANTE;
		}

		public static byte DanteDeviceFromID(ushort id)
		{
			// Both forms return the same number, because the shift leaves at most eight bits.
			return ((byte)(id >> 8));
		}

		public static ushort DanteUShortFromID(ushort id)
		{
			return ((ushort)(id >> 8));
		}

		public static ushort IndexFromID(ushort id)
		{
			return ((ushort)(id & MASK_ID));
		}

		public static ushort NonDanteID(ushort id)
		{
			return (ushort)(id & ~MASK_DANTE);
		}

		public static ushort StereoForMonoID(ushort id)
		{
			// Only valid mono IDs whose type is not 0x40 change. The index is halved, so mono
			// channels 2k and 2k+1 map to stereo channel k, and type and device are kept: 0x0085
			// ("NX6") becomes 0x0092 ("MX3").
			if((id & (MASK_VALID | MASK_STEREO)) == MASK_VALID && IDType(id) != TYPE_GROUP)
			{
				id = (ushort)((id & ~MASK_ID) | MASK_STEREO | ((id & MASK_ID) >> 1));
			}

			return id;
		}
	}
}
