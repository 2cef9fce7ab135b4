/*
 * Checks ConnectionID's name and ID mapping in both directions: each listed input or output name
 * turns into its 16-bit ID and that ID turns back into the same name. Names that are unknown, out
 * of range or null give 0, and IDs outside the tables give null.
 */
using Janus.Crestron.AudioControl.DirectorAndCM;
using Xunit;

namespace Janus.Tests
{
	public class ConnectionIDTests
	{
		[Theory]
		[InlineData("MX1", 0x0090)]
		[InlineData("NX8", 0x0087)]
		[InlineData("DX3", 0x00A2)]
		[InlineData("DXb", 0x00B1)]
		[InlineData("LX", 0x00D0)]
		[InlineData("BXa", 0x00D1)]
		[InlineData("V2CM3", 0x02E2)]
		[InlineData("V4CS1", 0x04F0)]
		public void InputNamesRoundTrip(string name, int id)
		{
			Assert.Equal((ushort)id, ConnectionID.NameToInputID(name));
			Assert.Equal(name, ConnectionID.InputIDToName((ushort)id));
		}

		[Theory]
		[InlineData("Z1", 0x0090)]
		[InlineData("DXOb", 0x00B1)]
		[InlineData("GRP4", 0x00D3)]
		public void OutputNamesRoundTrip(string name, int id)
		{
			Assert.Equal((ushort)id, ConnectionID.NameToOutputID(name));
			Assert.Equal(name, ConnectionID.OutputIDToName((ushort)id));
			// The second argument goes into the high byte: with 3, Z1's 0x0090 becomes 0x0390.
			// This works because every output ID listed here has a zero high byte, so OR-ing in
			// 0x0300 only adds to it.
			Assert.Equal((ushort)(id | 0x0300), ConnectionID.NameToOutputID(name, 3));
		}

		[Theory]
		[InlineData("DX17")]
		[InlineData("DXq")]
		[InlineData("V5CM1")]
		[InlineData("V1XX1")]
		[InlineData("QX1")]
		[InlineData(null)]
		public void InputNamesOutOfRangeOrUnknownGiveZero(string name)
		{
			Assert.Equal(0, ConnectionID.NameToInputID(name));
		}

		[Theory]
		[InlineData("Z17")]
		[InlineData("GRPx")]
		[InlineData("Q1")]
		[InlineData(null)]
		public void OutputNamesOutOfRangeOrUnknownGiveZero(string name)
		{
			Assert.Equal(0, ConnectionID.NameToOutputID(name));
		}

		[Fact]
		public void InvalidIDsHaveNoName()
		{
			Assert.Null(ConnectionID.InputIDToName(0x0010));
			Assert.Null(ConnectionID.OutputIDToName(0x0001));
		}
	}
}
