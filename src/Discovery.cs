/*
 * Output of one discovery pass: the airports found plus text notes for the user.
 */
using System.Collections.Generic;

namespace Evtevik {
public sealed class Discovery {
  public List<AirportEntry> Airports=new List<AirportEntry>();
  public List<string> Notes=new List<string>();
}
}
