/*
 * Plain value types with no behaviour that hold per-point measurement readings and calibration
 * tables; since C# structs default to sequential layout, the declared field order fixes their
 * memory layout.
 */
namespace Mobius_USB_Interface
{
  using System;
  
  
  /// <summary>
  /// Four UInt16 header fields (8 bytes) come before twelve ints, so the struct is 8 + 48 = 56
  /// bytes and every int sits on a 4-byte boundary.
  /// </summary>
  public struct VNAMeasurementData
  {
    
    public System.UInt16 PointNumber;
    
    public System.UInt16 LockFail;
    
    public System.UInt16 IFGainDACB;
    
    public System.UInt16 IFGainDACA;
    
    public int A1RealB;
    
    public int A1ImagB;
    
    public int A1B1RealB;
    
    public int A1B1ImagB;
    
    public int A2B2RealB;
    
    public int A2B2ImagB;
    
    public int A2RealA;
    
    public int A2ImagA;
    
    public int A1B1RealA;
    
    public int A1B1ImagA;
    
    public int A2B2RealA;
    
    public int A2B2ImagA;
  }

  /// <summary>
  /// Each fixed buffer is an inline array of seven shorts (14 bytes), making the struct 42 bytes;
  /// indexing them needs an unsafe context.
  /// </summary>
  public unsafe struct VTDAC_CAL_Data
  {
    
    public fixed short VTDac1[7];
    
    public fixed short VTDac2[7];
    
    public fixed short VTDac3[7];
  }

  /// <summary>
  /// Same 56-byte layout as VNAMeasurementData, plus four trailing UInt16 fields for 64 bytes.
  /// </summary>
  public struct YodaMeasurementData
  {
    
    public System.UInt16 PointNumber;
    
    public System.UInt16 LockFail;
    
    public System.UInt16 IFGainDACB;
    
    public System.UInt16 IFGainDACA;
    
    public int A1RealB;
    
    public int A1ImagB;
    
    public int A1B1RealB;
    
    public int A1B1ImagB;
    
    public int A2B2RealB;
    
    public int A2B2ImagB;
    
    public int A2RealA;
    
    public int A2ImagA;
    
    public int A1B1RealA;
    
    public int A1B1ImagA;
    
    public int A2B2RealA;
    
    public int A2B2ImagA;
    
    public System.UInt16 MobiusMode;
    
    public System.UInt16 MeasurementDirection;
    
    public System.UInt16 GainSettingBitmap;
    
    public System.UInt16 DummyField;
  }
}
