/*
 * Plain holders for density tables: each sub-table keeps its location, its record list and its
 * original bytes.
 */
using System.Collections.Generic;

namespace Evtevik {
public sealed class DensityRecord {
  public int Offset,Size,Rank;
  public string Kind;
  public bool Instancing;
}
public sealed class DensitySub {
  public int TableOffset,Offset,Size,Count;
  public string Data;
  public List<DensityRecord> Records;
  public byte[] Original;
}
}
