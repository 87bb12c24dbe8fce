/*
 * Declares two plain records: eight byte-sized mode switches, and a per-point settings record that
 * holds frequency, indexing fields and a block of UInt32 values with the switches embedded.
 */
using System;
using System.Management.Instrumentation;
using lorbeRo_Log;

using lorbeRo_VesuviusDriverWrapper;
using Mobius_USB_Interface;

namespace Mobius_USB_Interface_Vesuvius
{
	/// <summary>
	/// Eight one-byte fields give an 8-byte struct with no padding; reordering them changes each
	/// field's offset.
	/// </summary>
	public struct ModeInfo
	{
		public Byte EN_10_7;
		public Byte LFEN;
		public Byte PA_ON;
		public Byte ASRC_ON;
		public Byte BSRC_ON;
		public Byte IFA_ON;
		public Byte Dummy1;
		public Byte ENABLE_SampleHoldLine;
	}

	public struct ComputedSettingsStruct
	{
		/// <summary>
		/// The Int64 leads, then four UInt16 fill 8 bytes, so the 24 UInt32 fields start 4-byte
		/// aligned and the struct totals 16 + 96 + 8 = 120 bytes.
		/// </summary>
		public Int64 Frequency;
		public UInt16 PointNumber;
		public UInt16 Direction;
		public UInt16 MobiusMode;
		public UInt16 Channel;
		
		public UInt32 R1;
		public UInt32 R2;
		public UInt32 R3;
		public UInt32 R2A;
		public UInt32 N2A;
		public UInt32 N4;
		public UInt32 N1W;
		public UInt32 N2W;
		public UInt32 N3W;
		public UInt32 G1;
		public UInt32 G2;
		public UInt32 G3;
		public UInt32 D1F;
		public UInt32 D2F;
		public UInt32 D3F;
		public UInt32 N1F;
		public UInt32 N2F;
		public UInt32 N3F;
		public UInt32 D1;
		public UInt32 D2;
		public UInt32 D3;
		public UInt32 VT1DAC;
		public UInt32 VT2DAC;
		public UInt32 VT3DAC;
		/// <summary>
		/// Embedded by value, so copying the settings copies these eight bytes too.
		/// </summary>
		public ModeInfo myModeInfo;
	}	
}
