/*
 * Static helpers for IPv4 and MAC address text. They validate dotted-quad addresses with range
 * checks, validate MACs with a chosen separator and normalise MACs to upper-case colon form. They
 * also validate netmasks for contiguous bits and pick a default mask from the first octet. Every
 * helper returns false or null for null input instead of throwing.
 */
using System;
using System.Text.RegularExpressions;

namespace Janus.Utils
{
	public class IP
	{
		private static readonly Regex IPV4_ADDRESS_PATTERN = new Regex("^(\\d{1,3})\\.(\\d{1,3})\\.(\\d{1,3})\\.(\\d{1,3})$");
		public static bool validateIPv4Address(string address){
			bool theResult = address != null;
			if (theResult) {
				Match m = IPV4_ADDRESS_PATTERN.Match(address);
				if (!m.Success) {
					theResult = false;
				} else {
					for (int i = 1; theResult && i <= 4; ++i) {
						int val = int.Parse(m.Groups[i].Value);
						theResult = val >= 0 && val <= 255;
					}
				}
			}
			return theResult;
		}
		
		private const string HEXPAIR = "[0-9a-fA-F]{2}";
		private static readonly Regex HEXPAIR_PATTERN = new Regex(HEXPAIR);
		private static readonly Regex NOT_HEXCHAR = new Regex("[^0-9a-fA-F]");

		public static bool validateMacAddress(string macAddress){
			return validateMacAddress(macAddress, "[-:]?");
		}
		public static bool validateMacAddress(string macAddress, string sep){
			// sep is a regex fragment placed between the pairs. The default "[-:]?" accepts
			// "AA:BB:CC:DD:EE:FF", "AA-BB-CC-DD-EE-FF", "AABBCCDDEEFF" and even mixed separators.
			string entry = HEXPAIR + sep;
			Regex HEXPAIR_SEP = new Regex("^" + entry + entry + entry + entry + entry + HEXPAIR + "$");
			return macAddress != null && HEXPAIR_SEP.IsMatch(macAddress);
		}
		public static string normaliseMacAddress(string macAddress){
			string hex = null;
			if(macAddress != null){
				// Every non-hex character is stripped, and only a result of exactly 12 hex digits
				// is rewritten: "aa-bb-cc-dd-ee-ff" becomes "AA:BB:CC:DD:EE:FF". Any other input
				// is returned unchanged.
				hex = NOT_HEXCHAR.Replace(macAddress, "");
				if(hex.Length == 12){
					macAddress = HEXPAIR_PATTERN.Replace(hex.ToUpper(), "$&:").TrimEnd(':');
				}
			}
			return macAddress;
		}
		public static bool validateNetMask(string netMask){
			bool theResult = netMask != null;
			if(theResult){
				Match m = IPV4_ADDRESS_PATTERN.Match(netMask);
				bool zeroSeen = false;
				if(!m.Success){
					theResult = false;
				} else {
					for(int i = 1; theResult && i <= 4; ++i){
						int val = int.Parse(m.Groups[i].Value);
						if(zeroSeen && val != 0){
							theResult = false;
						} else if(val != 255){
							zeroSeen = true;
							theResult = val == 254 || val == 252 || val == 248 || val == 240 || val == 224 || val == 192 || val == 128 || val == 0;
						}
					}
				}
			}
			return theResult;
		}
		public static string defaultSubnet(string address){
			string resSub = null;
			if(address != null){
				Match ipMatch = IPV4_ADDRESS_PATTERN.Match(address);
				if(ipMatch.Success){
					int ipOct1 = int.Parse(ipMatch.Groups[1].Captures[0].Value);
					if(ipOct1 >= 192){
						resSub = "255.255.255.0";
					} else if(ipOct1 >= 128){
						resSub = "255.255.0.0";
					} else {
						resSub = "255.0.0.0";
					}
				}
			}
			return resSub;
		}
	}
}
